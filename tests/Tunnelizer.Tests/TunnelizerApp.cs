using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Tunnelizer.Tests
{
	// Runs Tunnelizer from MainClass.Main in its own process and works it through the Cocoa
	// stand-in's typed commands, as a user would.
	sealed class TunnelizerApp : IDisposable
	{
		private readonly Process process;
		private readonly List<string> output = new List<string>();

		public TunnelizerApp(string serviceUrl)
		{
			var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", Path.Combine(AppContext.BaseDirectory, "Tunnelizer.dll"))
			{
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				UseShellExecute = false
			};
			start.Environment["MOBILIZER_SERVICE_URL"] = serviceUrl;
			process = Process.Start(start);
			process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
			process.BeginOutputReadLine();
		}

		public Process Process
		{
			get { return process; }
		}

		public void Send(string command)
		{
			process.StandardInput.WriteLine(command);
			process.StandardInput.Flush();
		}

		// Shows the window until the outlet (or "window", its title) reads as expected or the time is up; returns what it read.
		public string Read(string outlet, string expected, int seconds = 20)
		{
			string value = null;
			for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end && value != expected; Thread.Sleep(200))
			{
				int mark;
				lock (output)
					mark = output.Count;
				Send("show");
				Thread.Sleep(100);
				var prefix = outlet == "window" ? "window " : "  " + outlet + ": ";
				lock (output)
					value = output.Skip(mark).Where(l => l.StartsWith(prefix)).Select(l => l.Substring(prefix.Length)).LastOrDefault() ?? value;
			}
			return value;
		}

		public void Dispose()
		{
			if (!process.HasExited)
				process.Kill();
			process.Dispose();
		}
	}
}
