using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gardalia.Mac;
using Gardalia.Objects;
using GardaliaHost;
using File = System.IO.File;
using Program = GardaliaHost.Program;
using Xunit;

namespace Gardalia.Tests
{
	/// <summary>
	/// The restore jobs as the native application runs them, after a backup of a small tree from
	/// the same computer: credentials, computers and listings, versions, one file, a folder, the
	/// conflict answers and cancel.
	/// </summary>
	[Collection("Gardalia")]
	public class RestoreTests : IDisposable
	{
		private static readonly object _setupLock = new object();
		private static string _home;
		private static string _docs;

		private readonly ServerFixture _fixture;
		private readonly NativeApp _app;
		private readonly CommandHandler _handler = new CommandHandler();
		private readonly string _target;

		public RestoreTests(ServerFixture fixture)
		{
			_fixture = fixture;
			lock (_setupLock)
			{
				bool first = _home == null;
				if (first)
					_home = Path.Combine(fixture.Folder, "restore-" + Guid.NewGuid().ToString("N"));
				_app = new NativeApp(Path.Combine(_home, "settings.txt"), "127.0.0.1");
				NativeHost.Current = _app;
				Facade.MainStartAsync();
				Assert.Equal((int)VerifyResult.Verified, Facade.VerifyUserAndPassword("alice", "alice-pw"));
				if (Facade.StartupIsNewClientIdentRequired() == 1)
					Assert.Equal((int)ClientIdentResult.Success, Program.Execute(_handler, CommandType.eGetClientIdent, "MachineName", "restore-mac"));
				Program.Execute(_handler, CommandType.eSetCacheLocation, "CacheLocation", Path.Combine(_home, "cache"));
				Facade.StartupDidFinish();
				Program.Execute(_handler, CommandType.eStartUserSession);
				if (first)
					BackUp();
			}
			_target = Path.Combine(_home, "restored-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(_target);
		}

		public void Dispose()
		{
			Program.Execute(_handler, CommandType.eStopUserSession);
		}

		/// <summary>
		/// docs/a.txt (two versions), docs/sub/b.bin, docs/sub/deeper/c.txt.
		/// </summary>
		private void BackUp()
		{
			_docs = Path.Combine(_home, "docs");
			Directory.CreateDirectory(Path.Combine(_docs, "sub", "deeper"));
			File.WriteAllText(Path.Combine(_docs, "a.txt"), "first version of a");
			File.WriteAllBytes(Path.Combine(_docs, "sub", "b.bin"), Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray());
			File.WriteAllText(Path.Combine(_docs, "sub", "deeper", "c.txt"), "c");
			Program.Execute(_handler, CommandType.eClearBackupSetProxy);
			Program.Execute(_handler, CommandType.eCreateBackupSetProxy);
			Program.Execute(_handler, CommandType.eBackupSetIncludePath, "filename", _docs);
			Program.Execute(_handler, CommandType.eBackupSetCommit);
			Program.Execute(_handler, CommandType.eClearBackupSetProxy);
			Program.Execute(_handler, CommandType.eBackupRunManualScan);
			WaitForUploads(new[] { "a.txt", "b.bin", "c.txt" }, 1);

			File.WriteAllText(Path.Combine(_docs, "a.txt"), "second version of a, longer");
			Program.Execute(_handler, CommandType.eBackupRunManualScan);
			WaitForUploads(new[] { "a.txt" }, 2);
		}

		/// <summary>
		/// Waits for the files' data on the server, asking for a scan again every few seconds.
		/// </summary>
		private void WaitForUploads(string[] names, int versions)
		{
			DateTime scan = DateTime.Now;
			Assert.True(WaitUntil(() =>
			{
				if (names.All(n => ServerFile(n) != null && ServerFile(n).Uploaded && Versions(ServerFile(n).Id).Length >= versions))
					return true;
				if (DateTime.Now > scan.AddSeconds(5))
				{
					Program.Execute(_handler, CommandType.eBackupRunManualScan);
					scan = DateTime.Now;
				}
				return false;
			}, 240000), "backup uploads");
		}

		private static bool WaitUntil(Func<bool> condition, int milliseconds)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (!condition())
			{
				if (DateTime.Now > end)
					return false;
				Thread.Sleep(250);
			}
			return true;
		}

		private Gardalia.Objects.File ServerFile(string name)
		{
			return _fixture.Server.Backup.Files("alice").FirstOrDefault(f => f.Name == name && f.DeletedDate == DateTime.MinValue);
		}

		private string[] Versions(string id)
		{
			lock (_app.Events)
				_app.Events.Clear();
			Program.Execute(_handler, CommandType.eRestoreCheckCredentials);
			Program.Execute(_handler, CommandType.eRestoreGetFileVersions, "identifier", id, "Name", "", "Path", "");
			string[] list = Response(ResponseType.eRestoreFileVersions, "filelist");
			return list ?? new string[0];
		}

		/// <summary>
		/// The last response of the type the host received, and one of its arguments (split lines
		/// for a list).
		/// </summary>
		private string[] Response(ResponseType type, string argument)
		{
			string line;
			lock (_app.Events)
				line = _app.Events.LastOrDefault(e => e.StartsWith(type + " ", StringComparison.Ordinal) || e == type.ToString());
			if (line == null)
				return null;
			string marker = argument + "=";
			int start = line.IndexOf(marker, StringComparison.Ordinal);
			if (start < 0)
				return null;
			string value = line.Substring(start + marker.Length);
			if (value.StartsWith("["))
			{
				int end = value.IndexOf("], ", StringComparison.Ordinal);
				return value.Substring(1, (end < 0 ? value.LastIndexOf(']') : end) - 1).Split('|');
			}
			int comma = value.IndexOf(", ", StringComparison.Ordinal);
			return new[] { comma < 0 ? value : value.Substring(0, comma) };
		}

		private bool Received(ResponseType type)
		{
			lock (_app.Events)
				return _app.Events.Any(e => e.StartsWith(type.ToString(), StringComparison.Ordinal));
		}

		private string ComputerId
		{
			get { return LanveVan.Startup.UserSession.Config.ClientIdent; }
		}

		private string DocsId
		{
			get { return ServerFile(_docs).Id; }
		}

		private static int _commandId = 1000000;

		private string ExecuteString(CommandType command)
		{
			int id = Interlocked.Increment(ref _commandId);
			_handler.CommandStart(command, id);
			string result = _handler.CommandExecuteStringResponse(id);
			_handler.CommandFinished(id);
			return result;
		}

		/// <summary>
		/// Restores docs into the target with a conflict mode (0 prompt, 1 always, 2 never,
		/// 3 newer) and returns the report statistics: restored, not restored, errors, time,
		/// cancelled, bytes.
		/// </summary>
		private string[] RestoreDocs(int conflictMode)
		{
			Program.Execute(_handler, CommandType.eRestoreFolder, "identifier", DocsId, "Name", _docs, "Path", "", "destination", _target, "conflictmode", conflictMode, "prompterrors", 0);
			return ExecuteString(CommandType.eRestoreReportStatistics).Split('\n');
		}

		private static string Report()
		{
			return string.Join("; ", Gardalia.Restore.Utilities.Reporter.LogEntries.Cast<Gardalia.Restore.Utilities.LogEntry>().Select(e => e.Path + " " + e.Status + " " + e.Message));
		}

		private static void AssertCounts(string restored, string notRestored, string[] statistics)
		{
			Assert.True(statistics[0] == restored && statistics[1] == notRestored, Report());
		}

		private string Target(string path)
		{
			return Path.Combine(_target, path);
		}

		private void AssertSame(string original, string restored)
		{
			Assert.True(File.Exists(Target(restored)) && File.ReadAllBytes(Path.Combine(_docs, original)).SequenceEqual(File.ReadAllBytes(Target(restored))), restored + ": " + Report());
		}

		[Fact]
		public void Check_credentials_accepts_the_password_and_refuses_a_wrong_one()
		{
			Program.Execute(_handler, CommandType.eRestoreCheckCredentials);
			Assert.Equal("1", Response(ResponseType.eRestoreCheckCredentialsResult, "login")[0]);
			Assert.Equal(new[] { "alice" }, Response(ResponseType.eRestoreCheckCredentialsResult, "AllUsers"));
			Assert.Equal(new[] { "alice-pw" }, Response(ResponseType.eRestoreCheckCredentialsResult, "AllPwds"));

			Program.Execute(_handler, CommandType.eRestoreCheckCredentials, "username", "alice", "password", "wrong");
			Assert.Equal("0", Response(ResponseType.eRestoreCheckCredentialsResult, "login")[0]);
			Assert.False(LanveVan.Startup.RestoreManager.Running);
		}

		[Fact]
		public void Computer_list_and_directory_listings_show_the_backed_up_tree()
		{
			Program.Execute(_handler, CommandType.eRestoreCheckCredentials);
			Program.Execute(_handler, CommandType.eGetBackupComputerList);
			string computer = Response(ResponseType.eRestoreBackupComputerList, "backupList").Single(c => c.StartsWith(ComputerId + "\n"));
			Assert.Equal(new[] { ComputerId, "11111111111111111111111111111111", "restore-mac", "False", "" }, computer.Split('\n'));

			Program.Execute(_handler, CommandType.eGetBackupComputerDirectoryListing, "identifier", ComputerId);
			string[] root = Response(ResponseType.eRestoreDirectoryListing, "directoryList").Single().Split('\n');
			Assert.Equal(new[] { DocsId, ComputerId, _docs, "2" }, new[] { root[0], root[1], root[2], root[4] });

			Program.Execute(_handler, CommandType.eGetBackupComputerDirectoryListing, "identifier", DocsId);
			string[][] items = Response(ResponseType.eRestoreDirectoryListing, "directoryList").Select(l => l.Split('\n')).ToArray();
			Assert.Equal(new[] { "a.txt", "sub" }, items.Select(i => i[2]));
			Assert.Equal(new[] { "1", "2" }, items.Select(i => i[4]));
			Assert.Equal(new FileInfo(Path.Combine(_docs, "a.txt")).Length.ToString(), items[0][8]);
		}

		[Fact]
		public void File_versions_list_each_backed_up_version_newest_first()
		{
			string[][] versions = Versions(ServerFile("a.txt").Id).Select(l => l.Split('\n')).ToArray();
			Assert.Equal(2, versions.Length);
			Assert.Equal(new[] { "2", "1" }, versions.Select(v => v[11]));
			Assert.Equal(new[] { "27", "18" }, versions.Select(v => v[8]));
			Assert.NotEqual(versions[0][12], versions[1][12]);
		}

		[Fact]
		public void Restore_item_writes_the_chosen_version_into_the_chosen_folder()
		{
			Gardalia.Objects.File a = ServerFile("a.txt");
			string first = Versions(a.Id).Select(l => l.Split('\n')).Single(v => v[11] == "1")[12];
			Program.Execute(_handler, CommandType.eRestoreItem, "identifier", a.Id, "Name", "a.txt", "Path", "", "destination", _target, "dataid", first, "Deleted", 0, "Uploaded", 1);
			Assert.Equal("1", Response(ResponseType.eRestoreFileDownloadComplete, "didcomplete")[0]);
			Assert.Equal("first version of a", File.ReadAllText(Target("a.txt")));

			Gardalia.Objects.File b = ServerFile("b.bin");
			Program.Execute(_handler, CommandType.eRestoreItem, "identifier", b.Id, "Name", "b.bin", "Path", "", "destination", _target, "dataid", "0", "Deleted", 0, "Uploaded", 1);
			AssertSame(Path.Combine("sub", "b.bin"), "b.bin");
		}

		[Fact]
		public void The_host_program_restores_a_version_answers_the_prompt_and_calls_the_facade_from_its_input()
		{
			Gardalia.Objects.File a = ServerFile("a.txt");
			string first = Versions(a.Id).Select(l => l.Split('\n')).Single(v => v[11] == "1")[12];
			string home = Path.Combine(_home, "host-" + Guid.NewGuid().ToString("N"));
			var output = new ConcurrentQueue<string>();
			Func<string, bool> printed = text => SpinWait.SpinUntil(() => output.Contains(text), 60000);
			using (Process host = HostProcess.Start("alice", "alice-pw", home, "host-mac", output.Enqueue))
			{
				try
				{
					Assert.True(printed("session started"), string.Join("\n", output));
					host.StandardInput.WriteLine("eRestoreCheckCredentials");
					host.StandardInput.WriteLine("eRestoreItem identifier={0} Name=a.txt Path=x destination={1} dataid={2} Deleted:int=0 Uploaded:int=1", a.Id, _target, first);
					Assert.True(printed("eRestoreItem: 0"));
					Assert.Equal("first version of a", File.ReadAllText(Target("a.txt")));

					host.StandardInput.WriteLine("eRestoreFolder identifier={0} Name={1} Path=x destination={2} conflictmode:int=0 prompterrors:int=0", DocsId, _docs, _target);
					Assert.True(printed("prompt: eRestoreShowConflictGUI filename=" + Target("a.txt")));
					host.StandardInput.WriteLine("eRestoreHandleFileConflict index:int=6");
					Assert.True(printed("eRestoreFolder: 0"));
					AssertSame("a.txt", "a.txt");

					host.StandardInput.WriteLine("StartupWelcomeWebPortalUrl");
					Assert.True(printed("StartupWelcomeWebPortalUrl: " + Facade.StartupWelcomeWebPortalUrl()), string.Join("\n", output));
				}
				finally
				{
					HostProcess.Quit(host);
				}
			}
		}

		[Fact]
		public void Restore_folder_writes_the_tree_with_progress_and_report()
		{
			lock (_app.Events)
				_app.Events.Clear();
			string[] statistics = RestoreDocs(0);
			AssertSame("a.txt", "a.txt");
			AssertSame(Path.Combine("sub", "b.bin"), Path.Combine("sub", "b.bin"));
			AssertSame(Path.Combine("sub", "deeper", "c.txt"), Path.Combine("sub", "deeper", "c.txt"));
			Assert.Equal("3", Response(ResponseType.eRestoreFolderRangeComplete, "max")[0]);
			Assert.True(Received(ResponseType.eRestoreFolderIncrementComplete));
			Assert.True(Received(ResponseType.eRestoreHasFinished));
			AssertCounts("3", "0", statistics);
			Assert.Equal("False", statistics[2]);
			Assert.Equal(new[] { "False", (27 + 300000 + 1).ToString() }, statistics.Skip(4).Take(2));
			Assert.Equal(3, Program.Execute(_handler, CommandType.eRestoreReportCount));
		}

		[Fact]
		public void An_existing_file_follows_the_conflict_answer()
		{
			// Never: the local file stays.
			lock (_app.Events)
				_app.Events.Clear();
			File.WriteAllText(Target("a.txt"), "local");
			AssertCounts("2", "1", RestoreDocs(2));
			Assert.Equal("local", File.ReadAllText(Target("a.txt")));
			Assert.False(Received(ResponseType.eRestoreShowConflictGUI));

			lock (_app.Events)
				_app.Events.Clear();
			// Newer: an older local file is replaced, a newer one stays.
			File.SetLastWriteTimeUtc(Target("a.txt"), DateTime.UtcNow.AddDays(2));
			RestoreDocs(3);
			Assert.Equal("local", File.ReadAllText(Target("a.txt")));
			File.SetLastWriteTimeUtc(Target("a.txt"), new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc));
			RestoreDocs(3);
			AssertSame("a.txt", "a.txt");

			// Always: replaced without asking.
			File.WriteAllText(Target("a.txt"), "local");
			AssertCounts("3", "0", RestoreDocs(1));
			AssertSame("a.txt", "a.txt");
			Assert.False(Received(ResponseType.eRestoreShowConflictGUI));

			// Prompt: the host is asked for each existing file; Yes (6) restores it, OK (1) skips it.
			File.WriteAllText(Target("a.txt"), "local");
			lock (_app.Events)
				_app.Events.Clear();
			Task<string[]> restore = Task.Run(() => RestoreDocs(0));
			int[] answers = { 6, 1, 1 };
			for (int i = 0; i < answers.Length; i++)
			{
				int asked = i + 1;
				Assert.True(WaitUntil(() => Conflicts() == asked, 60000));
				Program.Execute(_handler, CommandType.eRestoreHandleFileConflict, "index", answers[i]);
			}
			Assert.True(restore.Wait(60000));
			AssertCounts("1", "2", restore.Result);
			AssertSame("a.txt", "a.txt");
		}

		[Fact]
		public void A_file_that_cannot_be_written_counts_only_as_not_restored()
		{
			Directory.CreateDirectory(Target("a.txt"));
			AssertCounts("2", "1", RestoreDocs(1));
			AssertSame(Path.Combine("sub", "b.bin"), Path.Combine("sub", "b.bin"));
		}

		private int Conflicts()
		{
			lock (_app.Events)
				return _app.Events.Count(e => e.StartsWith(ResponseType.eRestoreShowConflictGUI + " ", StringComparison.Ordinal));
		}

		[Fact]
		public void Cancel_stops_the_folder_restore()
		{
			File.WriteAllText(Target("a.txt"), "local");
			lock (_app.Events)
				_app.Events.Clear();
			Task<string[]> restore = Task.Run(() => RestoreDocs(0));
			Assert.True(WaitUntil(() => Received(ResponseType.eRestoreShowConflictGUI), 60000));
			Program.Execute(_handler, CommandType.eHandleRestoreCancel, "type", 0);
			Program.Execute(_handler, CommandType.eRestoreHandleFileConflict, "index", 1);
			Assert.True(restore.Wait(60000));
			Assert.Equal("0", restore.Result[0]);
			Assert.Equal("True", restore.Result[4]);
			Assert.Equal("local", File.ReadAllText(Target("a.txt")));
			Assert.False(File.Exists(Target(Path.Combine("sub", "b.bin"))));
		}

		[Fact]
		public void Listings_and_versions_show_the_row_version_as_a_number()
		{
			Gardalia.Objects.File a = ServerFile("a.txt");
			string[] newest = Versions(a.Id)[0].Split('\n');
			Program.Execute(_handler, CommandType.eGetBackupComputerDirectoryListing, "identifier", DocsId);
			string[] listed = Response(ResponseType.eRestoreDirectoryListing, "directoryList").Select(l => l.Split('\n')).Single(i => i[2] == "a.txt");
			Assert.Equal(System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(a.RowVersion).ToString(), listed[5]);
			Assert.Equal(listed[5], newest[5]);
		}

		[Fact]
		public void Newer_restores_over_a_local_copy_older_than_the_latest_version()
		{
			// The local copy was last written when the second version was, before that was stored.
			File.WriteAllText(Target("a.txt"), "local");
			File.SetLastWriteTimeUtc(Target("a.txt"), File.GetLastWriteTimeUtc(Path.Combine(_docs, "a.txt")));
			RestoreDocs(3);
			AssertSame("a.txt", "a.txt");
		}
	}
}
