// Stand-in for the native Mac application: a console program that loads the Gardalia client
// library, calls Facade and CommandHandler in the order the application does (start, log-in,
// client identity, cache settings, pre-sync, end of welcome, user session), then runs the lines
// typed on standard input, a command ("<CommandType> [key=value ...]") or a Facade call
// ("<method> [parameter=value ...]"), printing each answer, until "quit", and stops the session.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Gardalia.Mac;

namespace GardaliaHost
{
	public static class Program
	{
		private static int _nextCommandId;

		public static int Main(string[] args)
		{
			var options = new Dictionary<string, string>
			{
				{ "server", Environment.GetEnvironmentVariable("GARDALIA_SERVER") ?? "127.0.0.1" },
				{ "settings", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gardalia-host", "settings.txt") },
				{ "machine", Environment.MachineName },
				{ "cache", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "GardaliaCache") },
				{ "cache-option", "1" },
				{ "replace", "0" },
			};
			for (int i = 0; i + 1 < args.Length; i += 2)
				options[args[i].TrimStart('-')] = args[i + 1];
			if (!options.ContainsKey("user") || !options.ContainsKey("password"))
			{
				Console.Error.WriteLine("usage: GardaliaHost --user NAME --password PASSWORD [--server 127.0.0.1] [--settings FILE] [--machine NAME] [--cache DIR] [--cache-option 0|1|2] [--replace INDEX] [--verbose 1]");
				return 2;
			}

			var app = new NativeApp(options["settings"], options["server"]) { Verbose = options.ContainsKey("verbose") };
			NativeHost.Current = app;
			var handler = new CommandHandler();

			Facade.MainStartAsync();
			short status, type;
			int result = Facade.StartupConnectWithUsernameAndPassword(options["user"], options["password"], out status, out type);
			Console.WriteLine("login: {0} (account status {1}, type {2})", (VerifyResult)result, (AccountStatus)status, (AccountType)type);
			if (result != (int)VerifyResult.Verified)
				return 1;

			if (Facade.StartupIsNewClientIdentRequired() == 1)
			{
				result = Execute(handler, CommandType.eGetClientIdent, "MachineName", options["machine"]);
				if (result == (int)ClientIdentResult.TooManyClients)
				{
					string[] computers = ExecuteArray(handler, CommandType.eGetClientIdentList);
					Console.WriteLine("computers on the account: {0}", string.Join(", ", computers));
					result = Execute(handler, CommandType.eGetClientIdentWithRemove, "MachineName", options["machine"], "identifier", int.Parse(options["replace"]));
				}
				Console.WriteLine("client ident: {0}", (ClientIdentResult)result);
			}

			if (Facade.StartupShouldShowWelcomeOptions() == 1)
			{
				Execute(handler, CommandType.eSetCacheLocation, "CacheLocation", options["cache"]);
				Execute(handler, CommandType.eSetCacheSettings, "CacheOption", int.Parse(options["cache-option"]));
			}
			if (Facade.StartupShouldRunPresync() == 1)
				Execute(handler, CommandType.eStartPreSync);
			Facade.StartupDidFinish();
			Console.WriteLine("welcome finished");
			Execute(handler, CommandType.eStartUserSession);
			Console.WriteLine("session {0}", LanveVan.Startup.UserSession != null ? "started" : "not started");

			string line;
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
				string text = line;
				Task running = Task.Run(() => Console.WriteLine(Run(handler, text)));
				// A restore that asks (a conflict, an error) waits for its answer, which is a later line.
				WaitHandle.WaitAny(new[] { ((IAsyncResult)running).AsyncWaitHandle, app.Prompted });
			}
			Execute(handler, CommandType.eStopUserSession);
			return 0;
		}

		/// <summary>
		/// One input line: "<CommandType>[:string|string[]|object] [key[:int|string[]]=value ...]", a
		/// command answered by that execute call (int by default), with string, int or list
		/// (a,b) arguments; or "<Facade method> [parameter=value ...]", each value converted to its
		/// parameter's type. Returns the answer, with a method's out values.
		/// </summary>
		private static string Run(CommandHandler handler, string line)
		{
			string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			string[] name = words.Length == 0 ? new[] { "" } : words[0].Split(new[] { ':' }, 2);
			try
			{
				var args = new Dictionary<string, object>();
				for (int i = 1; i < words.Length; i++)
				{
					string[] pair = words[i].Split(new[] { '=' }, 2), key = pair[0].Split(new[] { ':' }, 2);
					string type = key.Length > 1 ? key[1] : "string";
					args[key[0]] = type == "int" ? int.Parse(pair[1], CultureInfo.InvariantCulture) : type == "string[]" ? pair[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : (object)pair[1];
				}
				CommandType command;
				if (Enum.TryParse(name[0], out command))
				{
					int id = Start(handler, command, args.SelectMany(a => new[] { a.Key, a.Value }).ToArray());
					string answer = name.Length == 1 || name[1] == "int" ? Show(handler.CommandExecute(id))
						: name[1] == "string" ? Show(handler.CommandExecuteStringResponse(id))
						: name[1] == "string[]" ? Show(handler.CommandExecuteArrayResponse(id)) : Show(handler.CommandExecuteObjectResponse(id));
					handler.CommandFinished(id);
					return name[0] + ": " + answer;
				}
				MethodInfo method = typeof(Facade).GetMethod(name[0], BindingFlags.Public | BindingFlags.Static);
				if (method == null)
					return "unknown command";
				ParameterInfo[] parameters = method.GetParameters();
				object[] values = parameters.Select(p => p.IsOut ? null : args[p.Name]).ToArray();
				for (int i = 0; i < values.Length; i++)
					if (values[i] != null && !parameters[i].ParameterType.IsInstanceOfType(values[i]))
						values[i] = Convert.ChangeType(values[i], parameters[i].ParameterType, CultureInfo.InvariantCulture);
				object result = method.Invoke(null, values);
				return name[0] + ": " + (method.ReturnType == typeof(void) ? "done" : Show(result))
					+ string.Concat(parameters.Where(p => p.IsOut).Select(p => " " + p.Name + "=" + Show(values[p.Position])));
			}
			catch (Exception e)
			{
				return name[0] + ": " + (e.InnerException ?? e).Message;
			}
		}

		private static string Show(object answer)
		{
			return answer == null ? "null" : NativeApp.Show(answer);
		}

		/// <summary>
		/// Runs one command as the native application does: start, arguments, execute, finish.
		/// </summary>
		public static int Execute(CommandHandler handler, CommandType command, params object[] args)
		{
			int id = Start(handler, command, args);
			int result = handler.CommandExecute(id);
			handler.CommandFinished(id);
			return result;
		}

		public static string[] ExecuteArray(CommandHandler handler, CommandType command, params object[] args)
		{
			int id = Start(handler, command, args);
			string[] result = handler.CommandExecuteArrayResponse(id);
			handler.CommandFinished(id);
			return result;
		}

		private static int Start(CommandHandler handler, CommandType command, object[] args)
		{
			int id = Interlocked.Increment(ref _nextCommandId);
			handler.CommandStart(command, id);
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i + 1] is int)
					handler.CommandSetIntArgument((string)args[i], (int)args[i + 1], id);
				else if (args[i + 1] is string[])
					handler.CommandSetArrayArgument((string)args[i], (string[])args[i + 1], id);
				else
					handler.CommandSetArgument((string)args[i], args[i + 1], id);
			}
			return id;
		}
	}
}
