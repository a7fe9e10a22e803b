// Stand-in for the Zander management server that the BelleFen programs connect to (TCP 9502,
// UDP discovery 9503). It speaks protocol 4 through the framework's own ProtocolHandler4 and
// Packet and answers from its own data file (ZanderServer.xml): settings, the message of the day,
// registration (always refused), and Active Directory domains, servers and users, checking the
// passwords itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

using BelleFen.Application.Zander;
using BelleFen.Util.Types;

namespace ZanderServer
{
	public class ZanderStandIn : IDisposable
	{
		readonly XmlDocument m_data = new XmlDocument();
		readonly object m_lock = new object();
		readonly List<string> m_commands = new List<string>();
		readonly List<Socket> m_clients = new List<Socket>();
		readonly TcpListener m_listener;
		readonly IPAddress m_address;
		readonly int m_discoveryPort;
		Socket m_discovery;
		volatile bool m_stopped;

		/// <summary>
		/// Serves the data file on address:port (port 0 picks a free one); a discovery port of 0
		/// leaves UDP discovery off.
		/// </summary>
		public ZanderStandIn(string dataPath, IPAddress address, int port, int discoveryPort)
		{
			m_data.Load(dataPath);
			m_address = address;
			m_discoveryPort = discoveryPort;
			m_listener = new TcpListener(address, port);
		}

		public int Port
		{
			get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
		}

		/// <summary>
		/// The commands received so far, in order, as "Command" or "Command Domain\Username".
		/// </summary>
		public List<string> Commands
		{
			get { lock (m_commands) { return m_commands.ToList(); } }
		}

		public void Start()
		{
			m_listener.Start();
			new Thread(AcceptClients) { IsBackground = true, Name = "Zander TCP" }.Start();

			if (m_discoveryPort != 0)
			{
				m_discovery = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				m_discovery.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
				m_discovery.Bind(new IPEndPoint(m_address, m_discoveryPort));
				new Thread(AnswerDiscovery) { IsBackground = true, Name = "Zander UDP" }.Start();
			}
		}

		public void Dispose()
		{
			m_stopped = true;
			m_listener.Stop();
			if (m_discovery != null)
			{
				m_discovery.Close();
			}
			lock (m_clients)
			{
				foreach (var client in m_clients)
				{
					client.Close();
				}
			}
		}

		#region Transport

		void AcceptClients()
		{
			while (!m_stopped)
			{
				Socket client;
				try
				{
					client = m_listener.AcceptSocket();
				}
				catch (Exception)
				{
					return;
				}
				lock (m_clients)
				{
					m_clients.Add(client);
				}
				new Thread(() => ServeClient(client)) { IsBackground = true, Name = "Zander client" }.Start();
			}
		}

		void ServeClient(Socket socket)
		{
			var handler = ProtocolHandlerBase.GetProtocolHandler(4);
			handler.InitializeServer(socket);
			byte[] buffer = new byte[65536];
			int length = 0;
			try
			{
				while (!m_stopped)
				{
					if (buffer.Length - length < 32768)
					{
						Array.Resize(ref buffer, buffer.Length * 2);
					}
					int bytes = socket.Receive(buffer, length, buffer.Length - length, SocketFlags.None);
					if (bytes == 0)
					{
						break;
					}
					length += bytes;

					while (length > 0)
					{
						// The client's 9-byte keep-alive pings start with 0.
						if (buffer[0] == 0)
						{
							if (length < 9)
							{
								break;
							}
							length -= 9;
							Array.Copy(buffer, 9, buffer, 0, length);
							continue;
						}

						var request = handler.DecodePacket(socket, ref buffer, ref length);
						if (request == null)
						{
							break;
						}
						var reply = Answer(request);
						socket.Send(handler.EncodePacket(socket, reply));
					}
				}
			}
			catch (SocketException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			finally
			{
				socket.Close();
			}
		}

		void AnswerDiscovery()
		{
			byte[] buffer = new byte[8192];
			while (!m_stopped)
			{
				try
				{
					EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
					int bytes = m_discovery.ReceiveFrom(buffer, ref sender);
					string text = Encoding.Unicode.GetString(buffer, 0, bytes);
					if (!text.StartsWith(Discovery.c_packetPrefix_Client))
					{
						continue;
					}
					IPAddress client = Discovery.GetRemoteAddress(text);
					IPAddress server = m_address;
					if (server.Equals(IPAddress.Any))
					{
						using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
						{
							probe.Connect(client, Discovery.c_discoveryPort);
							server = ((IPEndPoint)probe.LocalEndPoint).Address;
						}
					}
					byte[] answer = Encoding.Unicode.GetBytes(Discovery.c_packetPrefix_Server + server);
					m_discovery.SendTo(answer, new IPEndPoint(client, Discovery.c_discoveryPort));
				}
				catch (Exception)
				{
					if (m_stopped)
					{
						return;
					}
				}
			}
		}

		#endregion

		#region Commands

		Packet Answer(Packet request)
		{
			var reply = new Packet(request.Identifier, true, request.Command, new SortedList<string, object>(), null);
			var p = request.Parameters;
			lock (m_commands)
			{
				m_commands.Add(p.ContainsKey("Username") ? string.Format("{0} {1}\\{2}", request.Command, p["Domain"], p["Username"]) : request.Command);
			}

			lock (m_lock)
			{
				try
				{
					switch (request.Command)
					{
						case "ProtocolSupport":
							// Protocol 4 only: the client then stays on its default handler.
							reply.Parameters["Version"] = 4;
							break;

						case "Handshake":
							break;

						case "GetSetting":
							foreach (var parameter in p)
							{
								int open = parameter.Key.IndexOf('[');
								if (open > 0 && parameter.Key.EndsWith("]"))
								{
									var setting = FindSetting(parameter.Key.Substring(0, open), parameter.Key.Substring(open + 1, parameter.Key.Length - open - 2));
									if (setting != null)
									{
										reply.Parameters[(string)parameter.Value] = setting.InnerText;
									}
								}
							}
							break;

						case "MessageOfTheDay":
							{
								var motd = (XmlElement)m_data.DocumentElement.SelectSingleNode("MessageOfTheDay");
								reply.Parameters["Message"] = motd == null ? string.Empty : motd.InnerText;
								reply.Parameters["LastSet"] = motd == null ? DateTime.MinValue : ParseDate(motd.GetAttribute("LastSet")).Value;
							}
							break;

						case "Registration_Check":
							{
								// No registration is ever accepted here.
								var registration = (XmlElement)m_data.DocumentElement.SelectSingleNode("Registration");
								reply.Success = false;
								reply.Parameters["Registration.Required"] = registration != null && Flag(registration, "Required");
								if (registration != null)
								{
									reply.Parameters["Registration.Types"] = registration.GetAttribute("Types");
									reply.Parameters["Registration.Trial.Period"] = TimeSpan.FromDays(int.Parse(registration.GetAttribute("TrialDays"), CultureInfo.InvariantCulture));
								}
							}
							break;

						case "Registration_Register":
							reply.Success = false;
							reply.Parameters["Message"] = "The registration was refused by the server.";
							break;

						case "ActiveDirectory_Domains":
							{
								var table = new DynamicTable(new[] { "Domain Name", "NetBIOS Name", "IsDefault", "IsTrust", "Domain Controllers" });
								foreach (XmlElement domain in m_data.DocumentElement.SelectNodes("Domain"))
								{
									var row = table.NewRow(domain.GetAttribute("Name"), domain.GetAttribute("NetBiosName"), Flag(domain, "IsDefault"), Flag(domain, "IsTrust"));
									foreach (XmlElement controller in domain.SelectNodes("DomainController"))
									{
										row["Domain Controllers"].Add(controller.InnerText);
									}
								}
								reply.Parameters["Domains"] = table;
							}
							break;

						case "ActiveDirectory_Servers":
							{
								var domain = FindDomain((string)p["Domain"]);
								if (domain == null)
								{
									reply.Success = false;
									break;
								}
								var table = new DynamicTable(new[] { "Hostname", "Operating System", "IsDomainController" });
								foreach (XmlElement server in domain.SelectNodes("Server"))
								{
									table.NewRow(server.GetAttribute("Hostname"), server.GetAttribute("OperatingSystem"), Flag(server, "IsDomainController"));
								}
								reply.Parameters["Servers"] = table;
							}
							break;

						case "ActiveDirectory_UserInfo":
							{
								var user = FindUser((string)p["Domain"], (string)p["Username"]);
								if (user == null)
								{
									reply.Success = false;
									break;
								}
								reply.Parameters["FullName"] = user.GetAttribute("FullName");
								reply.Parameters["EmailAddress"] = user.GetAttribute("EmailAddress");
								reply.Parameters["IsDomainAdmin"] = Flag(user, "IsDomainAdmin");
								reply.Parameters["NoChangePassword"] = Flag(user, "NoChangePassword");
								var expires = ParseDate(user.GetAttribute("AccountExpires"));
								if (expires.HasValue)
								{
									reply.Parameters["AccountExpires"] = expires.Value;
								}
								reply.Parameters["IsAccountExpired"] = Flag(user, "AccountExpired") || (expires.HasValue && expires.Value < DateTime.Now);
								reply.Parameters["IsAccountLocked"] = Flag(user, "Locked");
								reply.Parameters["IsEnabled"] = !Flag(user, "Disabled");
								string logonScript = user.GetAttribute("LogonScript");
								reply.Parameters["LogonScript"] = logonScript;
								reply.Parameters["LogonScriptFilename"] = logonScript.Substring(logonScript.LastIndexOf('\\') + 1);
								var common = FindSetting("BelleFen.ActiveDirectory", "Script.Common");
								string commonScript = common == null ? string.Empty : common.InnerText;
								reply.Parameters["CommonScript"] = commonScript;
								reply.Parameters["CommonScriptFilename"] = commonScript.Substring(commonScript.LastIndexOf('\\') + 1);
							}
							break;

						case "ActiveDirectory_Login":
							{
								var user = FindUser((string)p["Domain"], (string)p["Username"]);
								string result = null;
								if (user == null || user.GetAttribute("Password") != (string)p["Password"])
								{
									result = "Bad";
								}
								else if (Flag(user, "Disabled"))
								{
									result = "Disabled";
								}
								else if (Flag(user, "Locked"))
								{
									result = "Locked";
								}
								else if (Flag(user, "AccountExpired"))
								{
									result = "AccountExpired";
								}
								else if (Flag(user, "PasswordExpired"))
								{
									result = "PasswordExpired";
									reply.Parameters["NoChangePassword"] = Flag(user, "NoChangePassword");
								}
								if (result != null)
								{
									reply.Success = false;
									reply.Parameters["LoginResult"] = result;
								}
							}
							break;

						case "ActiveDirectory_Logout":
							reply.Success = FindUser((string)p["Domain"], (string)p["Username"]) != null;
							break;

						case "ActiveDirectory_ChangePassword":
							{
								var user = FindUser((string)p["Domain"], (string)p["Username"]);
								string policy = CheckPassword(user, (string)p["Password_Old"], (string)p["Password_New"]);
								if (policy != null)
								{
									reply.Success = false;
									reply.Parameters["PasswordPolicy"] = policy;
									break;
								}
								user.SetAttribute("Password", (string)p["Password_New"]);
								user.RemoveAttribute("PasswordExpired");
							}
							break;

						default:
							reply.Success = false;
							reply.Parameters["Message"] = string.Format("Unknown command: {0}", request.Command);
							break;
					}
				}
				catch (Exception ex)
				{
					reply = new Packet(request.Identifier, false, request.Command, new SortedList<string, object>(), null);
					reply.Parameters["Message"] = ex.Message;
				}
			}
			return reply;
		}

		string CheckPassword(XmlElement user, string passwordOld, string passwordNew)
		{
			if (user == null || user.GetAttribute("Password") != passwordOld)
			{
				return "The current password is not correct.";
			}
			if (Flag(user, "NoChangePassword"))
			{
				return "This account may not change its password.";
			}
			var policy = (XmlElement)m_data.DocumentElement.SelectSingleNode("PasswordPolicy");
			int minLength = policy == null ? 0 : int.Parse(policy.GetAttribute("MinLength"), CultureInfo.InvariantCulture);
			if (passwordNew.Length < minLength)
			{
				return string.Format("The new password must be at least {0} characters long.", minLength);
			}
			if (passwordNew == passwordOld)
			{
				return "The new password must differ from the current one.";
			}
			return null;
		}

		XmlElement FindSetting(string product, string key)
		{
			return m_data.DocumentElement.SelectNodes("Setting").Cast<XmlElement>()
				.FirstOrDefault(s => s.GetAttribute("Product") == product && s.GetAttribute("Key") == key);
		}

		XmlElement FindDomain(string name)
		{
			return m_data.DocumentElement.SelectNodes("Domain").Cast<XmlElement>()
				.FirstOrDefault(d => string.Equals(d.GetAttribute("Name"), name, StringComparison.OrdinalIgnoreCase) ||
					string.Equals(d.GetAttribute("NetBiosName"), name, StringComparison.OrdinalIgnoreCase));
		}

		XmlElement FindUser(string domainName, string username)
		{
			var domain = FindDomain(domainName);
			return domain == null ? null : domain.SelectNodes("User").Cast<XmlElement>()
				.FirstOrDefault(u => string.Equals(u.GetAttribute("Username"), username, StringComparison.OrdinalIgnoreCase));
		}

		static bool Flag(XmlElement element, string name)
		{
			return string.Equals(element.GetAttribute(name), "true", StringComparison.OrdinalIgnoreCase);
		}

		static DateTime? ParseDate(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}
			return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
		}

		#endregion
	}
}
