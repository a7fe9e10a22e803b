using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelleFen.Logging;
using BelleFen.Logging.Logs;
using Xunit;

namespace BelleFen.Tests
{
	public class LoggingTests
	{
		/// <summary>The rolling file's text once it holds the expected text (the queue drains on another thread).</summary>
		static string ReadRollingFile(string expected)
		{
			for (var i = 0; i < 50 && !Read().Contains(expected); i++) { System.Threading.Thread.Sleep(100); }
			return Read();
		}

		static string Read()
		{
			var target = LogManager.Logs.OfType<RollingFiles>().Single();
			var file = target.AdditionalInformation.Split('\n').Single(l => l.StartsWith("Current File: ")).Substring(14).Trim();
			using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (var reader = new StreamReader(stream))
			{
				return reader.ReadToEnd();
			}
		}

		[Fact]
		public void LinesReachTheLoadedTargetsWithFiltersAndLevelsApplied()
		{
			// One file per process, so test processes running side by side don't share one.
			RollingFiles.RollingMode = RollingFiles.RollingModeTypes.ProcessId;
			var targets = LogManager.Logs.Select(l => l.GetType()).ToList();
			Assert.Contains(typeof(RollingFiles), targets);
			Assert.Contains(typeof(BelleFen.Logging.Logs.Console), targets);

			var filtered = new List<string>();
			LogManager.RegisterFilter("test", item => filtered.Add(item.Text));
			try
			{
				var marker = Guid.NewGuid().ToString("N");
				Log.WriteLine("normal {0} {1}", marker, 42);
				Log.WriteLine(null, LogLevels.Excessive, LogTypes.Info, null, 0, "excessive " + marker);
				Log.WriteException(new InvalidOperationException("boom " + marker));
				Log.WaitForQueue();

				var text = ReadRollingFile("boom " + marker);
				Assert.Contains("normal " + marker + " 42", text);
				Assert.DoesNotContain("excessive " + marker, text);
				Assert.Contains("boom " + marker, text);
				Assert.Contains("excessive " + marker, filtered);
			}
			finally
			{
				LogManager.UnregisterFilter("test");
			}
		}

		[Fact]
		public void LinesGoOnIntoTheNewFileWhenTheRollingModeChanges()
		{
			// Whichever mode is open, each switch closes that file and opens the other one.
			RollingFiles.RollingMode = RollingFiles.RollingModeTypes.DateTimeRun;
			Log.WriteLine("before the switch");
			Log.WaitForQueue();
			RollingFiles.RollingMode = RollingFiles.RollingModeTypes.ProcessId;
			var marker = Guid.NewGuid().ToString("N");
			Log.WriteLine("after the switch " + marker);
			Log.WaitForQueue();
			Assert.Contains("after the switch " + marker, ReadRollingFile(marker));
		}

		[Fact]
		public void AnArgumentHoldingAPlaceholderIsLoggedAsItIs()
		{
			// The rolling file is chosen at the first line, whichever test writes it.
			RollingFiles.RollingMode = RollingFiles.RollingModeTypes.ProcessId;
			var filtered = new List<string>();
			LogManager.RegisterFilter("template", item => filtered.Add(item.Text));
			try
			{
				Log.WriteLine("Loaded template '{0}'", "Dear {0},");
				Log.WaitForQueue();
				Assert.Contains("Loaded template 'Dear {0},'", filtered);
			}
			finally
			{
				LogManager.UnregisterFilter("template");
			}
		}

		[Fact]
		public void AnExceptionMessageHoldingBracesIsLoggedAsItIs()
		{
			RollingFiles.RollingMode = RollingFiles.RollingModeTypes.ProcessId;
			var filtered = new List<string>();
			LogManager.RegisterFilter("exception", item => filtered.Add(item.Text));
			try
			{
				Log.WriteException(new InvalidOperationException("No share named {0} on {1}"));
				Log.WaitForQueue();
				Assert.Contains("System.InvalidOperationException: No share named {0} on {1}", filtered);
			}
			finally
			{
				LogManager.UnregisterFilter("exception");
			}
		}
	}
}
