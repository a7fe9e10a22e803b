// Stand-in for the native Mac application: a console program that loads the Gardalia client
// library, calls Facade and CommandHandler in the order the application does (start, log-in,
// client identity, cache settings, pre-sync, end of welcome, user session), then runs the commands
// typed on standard input, one a line: "<CommandType> [key=value ...]", until "quit", and stops the
// session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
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
				string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				CommandType command;
				if (words.Length == 0 || !Enum.TryParse(words[0], out command))
				{
					Console.WriteLine("unknown command");
					continue;
				}
				var commandArgs = new List<object>();
				for (int i = 1; i < words.Length; i++)
				{
					string[] pair = words[i].Split(new[] { '=' }, 2);
					int number;
					commandArgs.Add(pair[0]);
					commandArgs.Add(int.TryParse(pair[1], out number) ? (object)number : pair[1]);
				}
				Console.WriteLine("{0}: {1}", command, Execute(handler, command, commandArgs.ToArray()));
			}
			Execute(handler, CommandType.eStopUserSession);
			return 0;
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
				else
					handler.CommandSetArgument((string)args[i], args[i + 1], id);
			}
			return id;
		}
	}
}
