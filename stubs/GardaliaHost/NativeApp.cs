// Stand-in for the native Mac application that loads the Gardalia client library: it receives
// the library's calls into native code (Gardalia.Mac.INativeHost), keeps the settings in a file,
// logs to the console and answers the library's queries from this machine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Gardalia.Mac;

namespace GardaliaHost
{
	public class NativeApp : INativeHost
	{
		private readonly object _lock = new object();
		private readonly string _settingsPath;
		private readonly Dictionary<string, string[]> _settings = new Dictionary<string, string[]>();
		private readonly Dictionary<int, string> _accountUsers = new Dictionary<int, string>();

		[ThreadStatic]
		private static Response _response;

		private class Response
		{
			public ResponseType Type;
			public Dictionary<string, object> Args = new Dictionary<string, object>();
		}

		/// <param name="settingsPath">The settings file, made on the first setting stored.</param>
		/// <param name="serverAddress">The address the library asks for as its server.</param>
		public NativeApp(string settingsPath, string serverAddress)
		{
			_settingsPath = settingsPath;
			ServerAddress = serverAddress;
			Load();
		}

		public string ServerAddress { get; set; }

		public bool Verbose { get; set; }

		/// <summary>
		/// The responses the library sent that need no answer (dialogs, progress), in order.
		/// </summary>
		public List<string> Events { get; } = new List<string>();

		/// <summary>
		/// Set when the library asks a question (a restore conflict or error) that a later command
		/// answers while the asking one waits.
		/// </summary>
		public AutoResetEvent Prompted { get; } = new AutoResetEvent(false);

		public string ResourcesPath
		{
			get { return Path.Combine(AppContext.BaseDirectory, "Resources"); }
		}

		public object Call(string name, object[] args)
		{
			switch (name)
			{
				case "LogError":
				case "LogNormal":
					Console.Error.WriteLine("[{0}] {1}", name.Substring(3), args[0]);
					return null;
				case "LogVerbose":
				case "LogDetail":
					if (Verbose)
						Console.Error.WriteLine("[{0}] {1}", name.Substring(3), args[0]);
					return null;
				case "SettingGet":
					return SettingGet((int)args[0], (string)args[1], (string)args[2], args[3]);
				case "SettingSet":
					Store(Key((int)args[0], (string)args[1], (string)args[2]), args[3]);
					return null;
				case "SettingDelete":
					Delete(Key((int)args[0], (string)args[1], (string)args[2]));
					return null;
				case "ConfigGet":
					return Read("config/" + args[0], null);
				case "ConfigSet":
					Store("config/" + args[0], args[1]);
					return null;
				case "GetSystemIdleTime":
					return 0;
				case "__ResponseStart":
					_response = new Response { Type = (ResponseType)args[0] };
					return null;
				case "ResponseSetArgument":
				case "ResponseSetIntArgument":
				case "ResponseSetLongArgument":
				case "ResponseSetStringArrayArgument":
					if (_response != null)
						_response.Args[(string)args[0]] = args[1];
					return null;
				case "ResponseExecute":
				case "ResponseExecuteString":
				case "ResponseExecuteInt":
				case "ResponseExecuteLong":
				case "ResponseExecuteUnsignedInt":
				case "ResponseExecuteUnsignedLong":
				case "ResponseExecuteArray":
					return _response == null ? null : Answer(_response);
				case "ResponseExecuteCompleted":
					_response = null;
					return null;
				default:
					lock (Events)
						Events.Add(name);
					if (Verbose)
						Console.Error.WriteLine("[Call] {0} {1}", name, string.Join(", ", args.Select(Show)));
					return null;
			}
		}

		/// <summary>
		/// The answer to a query, from this machine and the settings; other responses are
		/// recorded.
		/// </summary>
		private object Answer(Response response)
		{
			switch (response.Type)
			{
				case ResponseType.eGetServerAddress:
					return ServerAddress;
				case ResponseType.eGetServerPort:
					return "";
				case ResponseType.eGetLastUsedUserNameResponse:
					return Read("LastUsedUserName", "");
				case ResponseType.eSetLastUsedUserNameResponse:
					Store("LastUsedUserName", response.Args["username"]);
					return null;
				case ResponseType.eGetComputerIdentifier:
					return System.IO.File.Exists("/etc/machine-id") ? System.IO.File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
				case ResponseType.eGetHostName:
					return Dns.GetHostName();
				case ResponseType.eGetOSVersion:
					return RuntimeInformation.OSDescription;
				case ResponseType.eGetHDD:
					return new DriveInfo(Path.GetPathRoot(AppContext.BaseDirectory)).TotalSize.ToString(CultureInfo.InvariantCulture);
				case ResponseType.eGetProcessor:
					return string.Format("{0} x{1}", RuntimeInformation.ProcessArchitecture, Environment.ProcessorCount);
				case ResponseType.eGetMemory:
					return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes.ToString(CultureInfo.InvariantCulture);
				case ResponseType.eGetIP:
					var ip = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
					return (ip ?? IPAddress.Loopback).ToString();
				case ResponseType.eGetProxyAddress:
				case ResponseType.eGetProxyUsername:
				case ResponseType.eGetProxyPassword:
					return "";
				case ResponseType.eGetProxyPort:
				case ResponseType.eGetProxyType:
					return 0;
				case ResponseType.eGetCurrentCultureInfo:
					return CultureInfo.CurrentCulture.Name == "" ? "en-US" : CultureInfo.CurrentCulture.Name;
				case ResponseType.eGetPathToApplicationResources:
					return ResourcesPath;
				case ResponseType.eGetFileTypesDatPath:
					return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_settingsPath)), "FileTypes.dat");
				case ResponseType.eUserKeyExists:
					string prefix = Key(0x04, (string)response.Args["Username"], "");
					lock (_lock)
						return _settings.Keys.Any(k => k.StartsWith(prefix, StringComparison.Ordinal)) ? 1 : 0;
				case ResponseType.eUpdateRegistryUsername:
					lock (_lock)
						_accountUsers[(int)response.Args["accountid"]] = (string)response.Args["Username"];
					return 1;
				default:
					lock (Events)
						Events.Add(response.Type + (response.Args.Count == 0 ? "" : " " + string.Join(", ", response.Args.Select(a => a.Key + "=" + Show(a.Value)))));
					if (response.Type == ResponseType.eRestoreShowConflictGUI || response.Type == ResponseType.eRestoreShowErrorGUI)
					{
						Console.WriteLine("prompt: {0}", Events.Last());
						Prompted.Set();
					}
					else if (Verbose)
						Console.Error.WriteLine("[Response] {0}", Events.Last());
					return null;
			}
		}

		public static string Show(object value)
		{
			var list = value as IEnumerable;
			var map = value as IDictionary;
			if (map != null)
				return "{" + string.Join(", ", map.Keys.Cast<object>().Select(k => k + "=" + Show(map[k]))) + "}";
			if (list != null && !(value is string))
				return "[" + string.Join("|", list.Cast<object>().Select(Show)) + "]";
			string text = Convert.ToString(value, CultureInfo.InvariantCulture);
			// An object without a text of its own: its public properties.
			if (value == null || text != value.GetType().ToString())
				return text;
			return "{" + string.Join(", ", value.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0).Select(p => p.Name + "=" + Show(p.GetValue(value)))) + "}";
		}

		private static string Key(int type, string username, string key)
		{
			return string.Format("{0}/{1}/{2}", type, username, key);
		}

		private object SettingGet(int type, string username, string key, object defaultValue)
		{
			return Read(Key(type, username, key), defaultValue);
		}

		/// <summary>
		/// The value stored under the key, as the type it was stored as.
		/// </summary>
		public object Read(string key, object defaultValue)
		{
			string[] entry;
			lock (_lock)
				if (!_settings.TryGetValue(key, out entry))
					return defaultValue;
			Type type = Type.GetType(entry[0]);
			if (type == typeof(string))
				return entry[1];
			if (type == typeof(byte[]))
				return Convert.FromBase64String(entry[1]);
			if (type == typeof(string[]))
				return entry.Skip(1).ToArray();
			if (type == typeof(DateTime))
				return DateTime.Parse(entry[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			if (type != null && type.IsEnum)
				return Enum.Parse(type, entry[1]);
			if (type != null)
				return Convert.ChangeType(entry[1], type, CultureInfo.InvariantCulture);
			return entry[1];
		}

		private void Store(string key, object value)
		{
			string[] entry;
			if (value is byte[])
				entry = new[] { typeof(byte[]).FullName, Convert.ToBase64String((byte[])value) };
			else if (value is string[])
				entry = new[] { typeof(string[]).FullName }.Concat((string[])value).ToArray();
			else if (value is DateTime)
				entry = new[] { typeof(DateTime).FullName, ((DateTime)value).ToString("o", CultureInfo.InvariantCulture) };
			else
				entry = new[] { value.GetType().AssemblyQualifiedName, Convert.ToString(value, CultureInfo.InvariantCulture) };
			lock (_lock)
			{
				_settings[key] = entry;
				Save();
			}
		}

		private void Delete(string key)
		{
			lock (_lock)
				if (_settings.Remove(key))
					Save();
		}

		/// <summary>
		/// One setting a line: the key, the type and the value(s), tab separated and escaped.
		/// </summary>
		private void Load()
		{
			if (!System.IO.File.Exists(_settingsPath))
				return;
			foreach (string line in System.IO.File.ReadAllLines(_settingsPath))
			{
				string[] parts = line.Split('\t').Select(Uri.UnescapeDataString).ToArray();
				if (parts.Length >= 2)
					_settings[parts[0]] = parts.Skip(1).ToArray();
			}
		}

		private void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_settingsPath)));
			System.IO.File.WriteAllLines(_settingsPath, _settings.Select(s => string.Join("\t", new[] { s.Key }.Concat(s.Value).Select(Uri.EscapeDataString))));
		}
	}
}
