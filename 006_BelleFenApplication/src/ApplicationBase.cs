using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using BelleFen.Application.Attributes;
using BelleFen.Application.Exceptions;
using BelleFen.Application.Zander;
using BelleFen.Logging;
using BelleFen.Util.Extensions;

namespace BelleFen.Application
{
	/// <summary>
	/// The framework's application: loads the settings, starts the UI thread, connects to the
	/// Zander server, checks the connection and the registration, then runs the application core
	/// on a worker thread while the UI thread pumps its messages.
	/// </summary>
	public abstract class ApplicationBase : IDisposable
	{
		/// <summary>
		/// Names the server (host or address, optionally ":port") instead of the "Zander.Server" setting.
		/// </summary>
		public const string c_serverVariable = "BELLEFEN_ZANDER_SERVER";

		/// <summary>
		/// The program needs its server: without a connection it goes on only within the grace
		/// period, counted from the last connection.
		/// </summary>
		const bool c_connectionRequired = true;
		const int c_gracePeriodDays = 7;

		static ApplicationBase s_current;

		readonly SortedList<string, string> m_arguments = new SortedList<string, string>(StringComparer.OrdinalIgnoreCase);
		readonly ManualResetEvent m_applicationStopped = new ManualResetEvent(false);
		UI.Settings m_settings;
		Connection m_connection;
		ApplicationCoreBase m_applicationCore;
		int m_uiStopped;
		bool m_restart;
		bool m_restartElevate;

		/// <summary>
		/// The UI thread, as returned by OnStartThreadUI.
		/// </summary>
		protected Thread m_threadUI;

		protected ApplicationBase()
		{
			s_current = this;
		}

		/// <summary>
		/// The running application.
		/// </summary>
		public static ApplicationBase Current
		{
			get { return s_current; }
		}

		#region Properties

		public UI.Settings Settings
		{
			get { return m_settings; }
		}

		/// <summary>
		/// The arguments the program was started with: "logout", "-logout" and "/logout" all give
		/// the key "logout"; "name=value" gives the key "name" with its value.
		/// </summary>
		public SortedList<string, string> ApplicationArguments
		{
			get { return m_arguments; }
		}

		public string ApplicationName
		{
			get { return GetType().Assembly.GetName().Name; }
		}

		public string ApplicationTitle
		{
			get
			{
				var assembly = GetType().Assembly;
				return assembly.HasAttribute<AssemblyTitleAttribute>() ? assembly.GetAttribute<AssemblyTitleAttribute>().Title : ApplicationName;
			}
		}

		public Version ApplicationVersion
		{
			get { return GetType().Assembly.GetName().Version; }
		}

		/// <summary>
		/// Whether the program runs as the user's start-up program ("Application.IsStartup").
		/// </summary>
		public bool IsStartup
		{
			get { return m_settings["Application.IsStartup"].CastValue<bool>(); }
		}

		/// <summary>
		/// The folder of the user's settings and data: ApplicationData/BelleFen/&lt;program&gt;.
		/// </summary>
		public string Path_Data
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "BelleFen", ApplicationName); }
		}

		/// <summary>
		/// The folder the program writes its scripts to.
		/// </summary>
		public string Path_Script
		{
			get
			{
				string path = Path.Combine(Path_Data, "Scripts");
				Directory.CreateDirectory(path);
				return path;
			}
		}

		/// <summary>
		/// The connection to the Zander server (not connected when no server was reached).
		/// </summary>
		public Connection Connection
		{
			get { return m_connection; }
		}

		#endregion

		#region UI Abstract Methods

		protected abstract Thread OnStartThreadUI();

		protected abstract void OnMessagePump(ManualResetEvent applicationRunning, ApplicationCoreBase applicationCore);

		protected abstract void OnStopThreadUI(Thread threadUI);

		public abstract Progress GetProgress();

		protected abstract ApplicationCoreBase OnStartApplicationCore();

		protected abstract void OnShowException(Exception ex, bool isFatal = false);

		protected abstract bool OnRegistrationSelect(Progress progress, SortedList<string, object> variables, IEnumerable<string> registrationTypes, ref string registrationType);

		protected abstract bool OnRegistrationUniqueSiteCode(Progress progress, SortedList<string, object> variables, ref string uniqueSiteCode);

		protected abstract bool OnRegistrationStandard(Progress progress, SortedList<string, object> variables, string installationKey, ref string registrationKey);

		/// <summary>
		/// Tells the user how the connection check came out; false stops the program.
		/// </summary>
		protected virtual bool OnConnectCheck(Progress progress, SortedList<string, object> variables, ConnectCheckResults result, bool showWarning, bool isRequired)
		{
			return true;
		}

		/// <summary>
		/// Starts the program again once this one has ended.
		/// </summary>
		protected virtual void OnRestart(bool elevate, string parameters)
		{
		}

		public virtual T InvokeOnUI<T>(Func<T> method, params object[] args)
		{
			return (T)method.DynamicInvoke(args);
		}

		public void InvokeOnUI(Action method)
		{
			InvokeOnUI<object>(() => { method(); return null; });
		}

		#endregion

		#region Start

		/// <summary>
		/// Runs the application until it ends; called by ApplicationMain on the thread that becomes
		/// the UI thread.
		/// </summary>
		public void Start(string[] args)
		{
			foreach (string arg in args ?? new string[0])
			{
				string argument = arg.TrimStart('-', '/');
				int index = argument.IndexOf('=');
				if (argument.Length > 0)
				{
					m_arguments[index > 0 ? argument.Substring(0, index) : argument] = index > 0 ? argument.Substring(index + 1) : string.Empty;
				}
			}

			var defaultFiles = Directory.GetFiles(AppContext.BaseDirectory, "*.Settings.xml").OrderBy(f => f, StringComparer.Ordinal);
			m_settings = new UI.Settings(defaultFiles, Path.Combine(Path_Data, "Settings.xml"));
			if (string.IsNullOrEmpty(m_settings["Registration.PhysicalAddress"].CastValue<string>()))
			{
				m_settings["Registration.PhysicalAddress"].Value = GetPhysicalAddress();
			}

			m_threadUI = OnStartThreadUI();

			var worker = new Thread(RunApplication) { IsBackground = true, Name = "Application Core" };
			worker.Start();

			OnMessagePump(m_applicationStopped, m_applicationCore);

			m_applicationStopped.Set();
			worker.Join(TimeSpan.FromSeconds(10));
			StopThreadUI();

			if (m_restart)
			{
				OnRestart(m_restartElevate, string.Join(" ", m_arguments.Select(a => a.Value.Length > 0 ? a.Key + "=" + a.Value : a.Key)));
			}
		}

		void RunApplication()
		{
			try
			{
				using (Progress progress = GetProgress())
				{
					progress.SetProgress("Connecting to Server ...");
					m_connection = ConnectServer();

					bool isRequired = c_connectionRequired;
					var variables = GetVariables();
					var result = CheckConnection(m_connection, variables);
					if (!OnConnectCheck(progress, variables, result, true, isRequired))
					{
						return;
					}
					if (isRequired && (result == ConnectCheckResults.NoConnection || result == ConnectCheckResults.NoConnection_GraceExpired))
					{
						return;
					}

					progress.SetProgress("Checking Registration ...");
					if (!Register(progress, m_connection))
					{
						return;
					}

					progress.SetProgress("Starting ...");
					m_applicationCore = OnStartApplicationCore();

					var legacySettings = LoadLegacySettings();
					if (legacySettings != null)
					{
						m_applicationCore.OnLegacyImport(progress, m_connection, legacySettings);
					}

					if (m_connection.IsConnected)
					{
						m_applicationCore.OnServerData(progress, m_connection);
					}
				}

				// The core's pass ends the program (after a log in, a log out or a close).
				m_applicationCore.OnMainLoop(m_connection);
			}
			catch (RestartRequiredException ex)
			{
				m_restart = true;
				m_restartElevate = ex.NeedPermissions;
			}
			catch (ImmediateExitException)
			{
			}
			catch (Exception ex) when (ex is OperationCanceledException || (m_applicationCore != null && !m_connection.IsConnected))
			{
				// The core gives up when its server connection is gone, or fails for the server data it never got
				// (OnServerData runs only when connected): the program ends.
				Log.WriteException(ex);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex);
				if (!m_applicationStopped.WaitOne(0))
				{
					OnShowException(ex, true);
				}
			}
			finally
			{
				if (m_applicationCore != null)
				{
					m_applicationCore.Dispose();
				}
				StopThreadUI();
			}
		}

		/// <summary>
		/// Stops the UI once: from the worker while the UI still pumps, else on the calling thread.
		/// </summary>
		void StopThreadUI()
		{
			if (Interlocked.Exchange(ref m_uiStopped, 1) != 0)
			{
				return;
			}
			if (m_applicationStopped.WaitOne(0))
			{
				OnStopThreadUI(m_threadUI);
			}
			else
			{
				InvokeOnUI(() => OnStopThreadUI(m_threadUI));
			}
		}

		#endregion

		#region Connection

		/// <summary>
		/// Connects to the first server that answers: the one named by BELLEFEN_ZANDER_SERVER or
		/// the "Zander.Server" setting, else those found by discovery. Returns an unconnected
		/// Connection when none answers.
		/// </summary>
		Connection ConnectServer()
		{
			foreach (var endPoint in GetServerEndPoints())
			{
				var connection = new Connection();
				try
				{
					if (connection.Connect(endPoint) && connection.SelectProtocol() && connection.Handshake())
					{
						m_settings["Connection.LastConnected"].Value = DateTime.UtcNow;
						return connection;
					}
				}
				catch (Exception ex)
				{
					Log.WriteException(ex);
				}
				connection.Disconnect(false);
			}
			return new Connection();
		}

		IEnumerable<IPEndPoint> GetServerEndPoints()
		{
			string server = Environment.GetEnvironmentVariable(c_serverVariable);
			if (string.IsNullOrEmpty(server))
			{
				server = m_settings["Zander.Server"].CastValue<string>();
			}
			if (string.IsNullOrEmpty(server))
			{
				return Discovery.AutoDiscover().Select(ip => new IPEndPoint(ip, 0)).ToList();
			}

			int port = 0;
			int index = server.LastIndexOf(':');
			if (index > 0 && server.IndexOf(':') == index)
			{
				port = int.Parse(server.Substring(index + 1), CultureInfo.InvariantCulture);
				server = server.Substring(0, index);
			}
			IPAddress address;
			var addresses = IPAddress.TryParse(server, out address) ? new[] { address } : Dns.GetHostAddresses(server);
			return addresses.Select(ip => new IPEndPoint(ip, port)).ToList();
		}

		ConnectCheckResults CheckConnection(Connection connection, SortedList<string, object> variables)
		{
			DateTime lastConnected = m_settings["Connection.LastConnected"].CastValue<DateTime>();
			int graceDays = c_gracePeriodDays;
			variables["Connection.GracePeriod.Days"] = graceDays;
			variables["Connection.LastConnected"] = lastConnected == DateTime.MinValue ? "never" : lastConnected.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

			if (connection.IsConnected)
			{
				variables["Connection.Server"] = connection.RemoteEndPoint.Address.ToString();
				return IsInternal(connection.RemoteEndPoint.Address) ? ConnectCheckResults.InternalIPDetectedCurrent : ConnectCheckResults.RoutedConnection;
			}
			if (lastConnected == DateTime.MinValue)
			{
				return ConnectCheckResults.NoConnection;
			}
			TimeSpan remaining = lastConnected.AddDays(graceDays) - DateTime.UtcNow;
			variables["Connection.GraceRemaining.Days"] = Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
			return remaining > TimeSpan.Zero ? ConnectCheckResults.NoConnection_InGrace : ConnectCheckResults.NoConnection_GraceExpired;
		}

		static bool IsInternal(IPAddress address)
		{
			if (IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal)
			{
				return true;
			}
			byte[] bytes = address.MapToIPv4().GetAddressBytes();
			return bytes[0] == 10 || (bytes[0] == 172 && (bytes[1] & 0xF0) == 16) || (bytes[0] == 192 && bytes[1] == 168) || (bytes[0] == 169 && bytes[1] == 254);
		}

		#endregion

		#region Registration

		/// <summary>
		/// Settles the registration when an assembly's RegistrationAttribute or the server asks for
		/// one: the server must accept the stored registration or a new one entered on the pages.
		/// False (a cancelled page) stops the program.
		/// </summary>
		bool Register(Progress progress, Connection connection)
		{
			var attribute = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.HasAttribute<RegistrationAttribute>()).Select(a => a.GetAttribute<RegistrationAttribute>()).FirstOrDefault();
			bool required = attribute != null && attribute.Required;
			string installationKey = GetInstallationKey((attribute ?? new RegistrationAttribute(false)).TemplateInstallation);
			var registrationTypes = new List<string> { "Trial", "UniqueSiteCode", "Standard" };
			TimeSpan? trialPeriod = null;

			if (!connection.IsConnected)
			{
				if (required && string.IsNullOrEmpty(m_settings["Registration.Type"].CastValue<string>()))
				{
					throw new InitException("This program must be registered, which needs a connection to the server.");
				}
				return true;
			}

			using (var packetCheck = new Packet("Registration_Check"))
			{
				packetCheck.Parameters.Add("InstallationKey", installationKey);
				packetCheck.Parameters.Add("Registration.Type", m_settings["Registration.Type"].CastValue<string>());
				packetCheck.Parameters.Add("Registration.Key", m_settings["Registration.Key"].CastValue<string>());
				packetCheck.Parameters.Add("Registration.UniqueSiteCode", m_settings["Registration.UniqueSiteCode"].CastValue<string>());

				using (var packetResponse = connection.Send(packetCheck))
				{
					if (packetResponse.Parameters.ContainsKey("Registration.Required"))
					{
						required |= (bool)packetResponse.Parameters["Registration.Required"];
					}
					if (!required || packetResponse.Success)
					{
						return true;
					}
					if (packetResponse.Parameters.ContainsKey("Registration.Types"))
					{
						registrationTypes = ((string)packetResponse.Parameters["Registration.Types"]).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
					}
					if (packetResponse.Parameters.ContainsKey("Registration.Trial.Period"))
					{
						trialPeriod = (TimeSpan)packetResponse.Parameters["Registration.Trial.Period"];
					}
				}
			}

			while (true)
			{
				var variables = GetVariables();
				variables["Registration.InstallationKey"] = installationKey;
				if (trialPeriod.HasValue)
				{
					variables["Registration.Trial.Period"] = trialPeriod.Value;
				}

				string registrationType = string.Empty;
				string registrationKey = m_settings["Registration.Key"].CastValue<string>();
				string uniqueSiteCode = m_settings["Registration.UniqueSiteCode"].CastValue<string>();
				if (!OnRegistrationSelect(progress, variables, registrationTypes, ref registrationType))
				{
					return false;
				}

				using (var packetRegister = new Packet("Registration_Register"))
				{
					packetRegister.Parameters.Add("InstallationKey", installationKey);
					packetRegister.Parameters.Add("Registration.Type", registrationType);
					switch (registrationType)
					{
						case "UniqueSiteCode":
							if (!OnRegistrationUniqueSiteCode(progress, variables, ref uniqueSiteCode))
							{
								return false;
							}
							packetRegister.Parameters.Add("Registration.UniqueSiteCode", uniqueSiteCode);
							break;

						case "Standard":
							if (!OnRegistrationStandard(progress, variables, installationKey, ref registrationKey))
							{
								return false;
							}
							packetRegister.Parameters.Add("Registration.Key", registrationKey);
							break;
					}

					progress.SetProgress("Registering ...");
					using (var packetResponse = connection.Send(packetRegister))
					{
						if (packetResponse.Success)
						{
							m_settings["Registration.Type"].Value = registrationType;
							m_settings["Registration.Key"].Value = registrationKey;
							m_settings["Registration.UniqueSiteCode"].Value = uniqueSiteCode;
							return true;
						}

						string message = packetResponse.Parameters.ContainsKey("Message") ? (string)packetResponse.Parameters["Message"] : "The registration was refused.";
						UI.ApplicationBase.ShowMessageBox(UI.ApplicationBase.MessageBoxButtons.OK, UI.ApplicationBase.MessageBoxIcons.Error, message);
					}
				}
			}
		}

		/// <summary>
		/// The installation key: the registration template's letters replaced by the digits of a
		/// hash of the product, the physical address and the machine name.
		/// </summary>
		string GetInstallationKey(string template)
		{
			string identity = string.Join("|", ApplicationName, m_settings["Registration.PhysicalAddress"].CastValue<string>(), Environment.MachineName);
			string digits = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
			var key = new StringBuilder();
			int index = 0;
			foreach (char c in template)
			{
				key.Append(c == '-' ? c : digits[index++ % digits.Length]);
			}
			return key.ToString();
		}

		static string GetPhysicalAddress()
		{
			var networkInterface = NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length > 0)
				.OrderBy(n => n.OperationalStatus == OperationalStatus.Up ? 0 : 1)
				.FirstOrDefault();
			return networkInterface == null ? "000000000000" : networkInterface.GetPhysicalAddress().ToString();
		}

		#endregion

		/// <summary>
		/// The settings file of an earlier version, named by a LegacyConfigNamesAttribute and kept
		/// in the data folder; read once, then renamed to "*.imported".
		/// </summary>
		UI.Settings LoadLegacySettings()
		{
			var names = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.HasAttribute<LegacyConfigNamesAttribute>()).SelectMany(a => a.GetAttribute<LegacyConfigNamesAttribute>().Names);
			foreach (string name in names)
			{
				string path = Path.Combine(Path_Data, name);
				if (File.Exists(path))
				{
					var legacySettings = new UI.Settings(new[] { path }, null);
					File.Move(path, path + ".imported", true);
					return legacySettings;
				}
			}
			return null;
		}

		/// <summary>
		/// The variables the page templates are filled with.
		/// </summary>
		protected SortedList<string, object> GetVariables()
		{
			var variables = new SortedList<string, object>();
			variables["Application.Name"] = ApplicationName;
			variables["Application.Title"] = ApplicationTitle;
			variables["Application.Version"] = ApplicationVersion.ToString();
			variables["Machine.Name"] = Environment.MachineName;
			return variables;
		}

		public virtual void Dispose()
		{
			if (m_connection != null)
			{
				m_connection.Dispose();
			}
			if (s_current == this)
			{
				s_current = null;
			}
		}
	}
}
