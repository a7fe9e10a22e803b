using System;
using System.Diagnostics;
using System.IO;

namespace Gardalia.Tests
{
	/// <summary>
	/// The host program (GardaliaHost.dll, from its Main) as a child process of its own, for the
	/// jobs that the native application runs on another computer or through its standard input.
	/// </summary>
	internal static class HostProcess
	{
		/// <summary>
		/// Starts the host with its settings and cache in home; each line it prints goes to output.
		/// </summary>
		public static Process Start(string user, string password, string home, string machine, Action<string> output)
		{
			var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "GardaliaHost.dll"), "--user", user, "--password", password,
				"--settings", Path.Combine(home, "settings.txt"), "--machine", machine, "--cache", Path.Combine(home, "cache") })
				start.ArgumentList.Add(arg);
			Process host = Process.Start(start);
			host.OutputDataReceived += (sender, e) => { if (e.Data != null) output(e.Data); };
			host.ErrorDataReceived += (sender, e) => { };
			host.BeginOutputReadLine();
			host.BeginErrorReadLine();
			return host;
		}

		/// <summary>
		/// Quits the host as its input does, or ends it when it does not stop.
		/// </summary>
		public static void Quit(Process host)
		{
			host.StandardInput.WriteLine("quit");
			if (!host.WaitForExit(30000))
				host.Kill();
		}
	}
}
