using System;
using System.Diagnostics;
using System.IO;
using BelleFen.SystemInformation;
using OperatingSystem = BelleFen.SystemInformation.OperatingSystem;
using PlatformID = BelleFen.SystemInformation.PlatformID;

namespace BelleFen.Util.Processes
{
	/// <summary>
	/// Runs scripts and shell commands with the platform's shell (/bin/sh, or cmd.exe on Windows).
	/// </summary>
	public static class Execution
	{
		/// <summary>
		/// Runs the script and waits for it; true when it exits with 0. Silent runs keep the
		/// script's output off the console. Elevation asks Windows for administrator rights; on
		/// Unix the script runs with the rights the process has.
		/// </summary>
		public static bool ExecuteScript( string path, bool elevate, bool silent )
		{
			ProcessStartInfo startInfo;
			if ( OperatingSystem.PlatformID == PlatformID.WinNT ) {
				startInfo = new ProcessStartInfo( "cmd.exe", "/c \"" + path + "\"" );
				if ( elevate ) {
					startInfo.UseShellExecute = true;
					startInfo.Verb = "runas";
				}
			} else {
				File.SetUnixFileMode( path, File.GetUnixFileMode( path ) | UnixFileMode.UserExecute );
				startInfo = new ProcessStartInfo( "/bin/sh" );
				startInfo.ArgumentList.Add( path );
			}
			return Run( startInfo, silent ) == 0;
		}

		/// <summary>
		/// Runs a formatted shell command line; when wait is false it returns once started.
		/// </summary>
		public static void ExecuteShellCommand( bool wait, string commandFormat, params object[] args )
		{
			var command = string.Format( commandFormat, args );
			ProcessStartInfo startInfo;
			if ( OperatingSystem.PlatformID == PlatformID.WinNT ) {
				startInfo = new ProcessStartInfo( "cmd.exe", "/c " + command );
			} else {
				startInfo = new ProcessStartInfo( "/bin/sh" );
				startInfo.ArgumentList.Add( "-c" );
				startInfo.ArgumentList.Add( command );
			}
			startInfo.UseShellExecute = false;
			var process = Process.Start( startInfo );
			if ( wait ) {
				process.WaitForExit();
			}
		}

		private static int Run( ProcessStartInfo startInfo, bool silent )
		{
			if ( silent && !startInfo.UseShellExecute ) {
				startInfo.RedirectStandardOutput = true;
				startInfo.RedirectStandardError = true;
				startInfo.CreateNoWindow = true;
			}
			using ( var process = Process.Start( startInfo ) ) {
				if ( startInfo.RedirectStandardOutput ) {
					process.OutputDataReceived += ( s, e ) => { };
					process.ErrorDataReceived += ( s, e ) => { };
					process.BeginOutputReadLine();
					process.BeginErrorReadLine();
				}
				process.WaitForExit();
				return process.ExitCode;
			}
		}
	}

	/// <summary>
	/// Facts about the running process.
	/// </summary>
	public static class CurrentProcess
	{
		public static int ProcessId { get { return Environment.ProcessId; } }
	}
}
