using System.IO;
using System.Linq;
using BelleFen.ScriptConversion;
using Xunit;

namespace BelleFen.Tests
{
	public class ScriptConversionTests
	{
		[Fact]
		public void LegacyLogonBatchBecomesAShellScriptThatRuns()
		{
			var folder = Directory.CreateTempSubdirectory().FullName;
			var output = Path.Combine(folder, "ran.txt");
			var batch = Path.Combine(folder, "logon.bat");
			File.WriteAllLines(batch, new[]
			{
				"@echo off",
				"REM Logon script for the office",
				"",
				// Running the script calls smbclient on the share: the server is this machine.
				"set SERVER=127.0.0.1",
				"net use H: \\\\%SERVER%\\home /persistent:no",
				"frobnicate /x",
				"echo logon done > " + output,
			});

			var script = new Script(Platforms.WinNT, batch);
			var unix = script.ToString(Platforms.Unix);

			Assert.StartsWith("#!/bin/bash", unix);
			Assert.Contains("net_use()", unix);
			Assert.Contains("#Logon script for the office", unix);
			Assert.Contains("SERVER=\"127.0.0.1\"", unix);
			Assert.Contains("net_use \"home on $SERVER\" \"//$SERVER/home\" False", unix);
			Assert.Contains("# WinNT \"frobnicate /x\"", unix);

			var file = Path.Combine(folder, "logon.sh");
			script.ToFile(Platforms.Unix, file);
			Assert.Equal(unix.Trim(), File.ReadAllText(file).Trim());

			Assert.True(script.ExecuteScript(silent: true));
			Assert.Equal("logon done", File.ReadAllText(output).Trim());
		}

		[Fact]
		public void AMacMountLineBecomesAWindowsDriveMapping()
		{
			var script = new Script(Platforms.MacOSX, new StringReader("mount_smbfs //127.0.0.1/home /Volumes/home"));
			Assert.Contains("NET USE H: \"\\\\127.0.0.1\\home\" /PERSISTENT:NO", script.ToString(Platforms.WinNT));
		}

		static string RunAsShellScript(params string[] lines)
		{
			var folder = Directory.CreateTempSubdirectory().FullName;
			var output = Path.Combine(folder, "out.txt");
			File.WriteAllLines(Path.Combine(folder, "logon.bat"), lines.Select(l => string.Format(l, output)));
			var script = new Script(Platforms.WinNT, Path.Combine(folder, "logon.bat"));
			Assert.True(script.ExecuteScript(silent: true));
			return File.ReadAllText(output).Trim();
		}

		[Fact]
		public void AnEchoLineRunsUnderSh()
		{
			Assert.Equal("Connecting...", RunAsShellScript("ECHO Connecting... > {0}"));
		}

		[Fact]
		public void ASetValueWithASpaceIsOneValueUnderSh()
		{
			Assert.Equal("Northwind Branch", RunAsShellScript("SET OFFICE=Northwind Branch", "echo %OFFICE% > {0}"));
		}

		[Fact]
		public void ASetValueThatUsesAnotherVariableKeepsItsNameUnderSh()
		{
			Assert.Equal("Northwind Branch office", RunAsShellScript("SET OFFICE=Northwind", "SET SITE=%OFFICE% Branch office", "echo %SITE% > {0}"));
		}

		[Fact]
		public void AMountWithThePasswordOfTheLogOnReachesTheShare()
		{
			var batch = Path.Combine(Directory.CreateTempSubdirectory().FullName, "logon.bat");
			File.WriteAllLines(batch, new[] { "net use H: \\\\127.0.0.1\\home" });
			var script = new Script(Platforms.WinNT, batch);
			// The Samba account of .ci/setup/authenticator.sh: its password is percent-encoded in the smb:// form.
			script.State["username"] = "erin";
			script.State["password"] = "Se@cret:1";
			Assert.True(script.ExecuteScript(silent: true));
		}

		[Fact]
		public void AMountWithAPasswordOfShellCharactersReachesTheShare()
		{
			var batch = Path.Combine(Directory.CreateTempSubdirectory().FullName, "logon.bat");
			File.WriteAllLines(batch, new[] { "net use H: \\\\127.0.0.1\\home" });
			var script = new Script(Platforms.WinNT, batch);
			// The second Samba account of .ci/setup/authenticator.sh.
			script.State["username"] = "frank";
			script.State["password"] = "Fr%nk #\"$1?";
			Assert.True(script.ExecuteScript(silent: true));
		}
	}
}
