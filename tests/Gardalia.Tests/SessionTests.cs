using System;
using System.IO;
using System.Linq;
using System.Threading;
using Gardalia.Mac;
using Gardalia.Objects;
using GardaliaHost;
using Program = GardaliaHost.Program;
using Xunit;

namespace Gardalia.Tests
{
	/// <summary>
	/// The session and backup jobs as the native application runs them: log in, register the
	/// computer, choose the cache, start the session, then the backup commands.
	/// </summary>
	[Collection("Gardalia")]
	public class SessionTests : IDisposable
	{
		private readonly ServerFixture _fixture;
		private readonly NativeApp _app;
		private readonly CommandHandler _handler = new CommandHandler();
		private readonly string _home;

		public SessionTests(ServerFixture fixture)
		{
			_fixture = fixture;
			_home = Path.Combine(fixture.Folder, Guid.NewGuid().ToString("N"));
			_app = new NativeApp(Path.Combine(_home, "settings.txt"), "127.0.0.1");
			NativeHost.Current = _app;
			Facade.MainStartAsync();
			Assert.Equal((int)VerifyResult.Verified, Facade.VerifyUserAndPassword("alice", "alice-pw"));
			Assert.Equal((int)ClientIdentResult.Success, Program.Execute(_handler, CommandType.eGetClientIdent, "MachineName", "session-mac"));
			Program.Execute(_handler, CommandType.eSetCacheLocation, "CacheLocation", Path.Combine(_home, "cache"));
			Facade.StartupDidFinish();
		}

		public void Dispose()
		{
			Program.Execute(_handler, CommandType.eStopUserSession);
		}

		/// <summary>
		/// The host's recorded responses; the library adds to them from its own threads.
		/// </summary>
		private string[] Events()
		{
			lock (_app.Events)
				return _app.Events.ToArray();
		}

		private string MakeFolder(string name)
		{
			string path = Path.Combine(_home, name);
			Directory.CreateDirectory(path);
			return path;
		}

		[Fact]
		public void Start_and_stop_a_session_and_the_backup_set_persists()
		{
			Program.Execute(_handler, CommandType.eStartUserSession);
			Assert.NotNull(LanveVan.Startup.UserSession);

			string docs = MakeFolder("docs");
			string skip = Path.Combine(docs, "skip");
			Directory.CreateDirectory(skip);
			Program.Execute(_handler, CommandType.eClearBackupSetProxy);
			Program.Execute(_handler, CommandType.eCreateBackupSetProxy);
			Program.Execute(_handler, CommandType.eBackupSetIncludePath, "filename", docs);
			Program.Execute(_handler, CommandType.eBackupSetExcludePath, "filename", skip);
			Program.Execute(_handler, CommandType.eBackupSetCommit);
			Assert.True(SpinWait.SpinUntil(() => Events().Any(e => e.StartsWith("eBackupComplete")), 10000));

			Program.Execute(_handler, CommandType.eStopUserSession);
			Assert.Null(LanveVan.Startup.UserSession);
			Assert.Contains(Events(), e => e.StartsWith("eShutdownFinished"));

			Program.Execute(_handler, CommandType.eStartUserSession);
			Program.Execute(_handler, CommandType.eCreateBackupSetProxy);
			Assert.Equal(new[] { docs }, Program.ExecuteArray(_handler, CommandType.eBackupSetGetBackupRootPaths));
			Assert.Equal(new[] { skip }, Program.ExecuteArray(_handler, CommandType.eBackupSetGetBackupExclusions));
			Program.Execute(_handler, CommandType.eClearBackupSetProxy);
		}

		private Gardalia.Objects.File ServerFile(string name)
		{
			return _fixture.Server.Backup.Files("alice").SingleOrDefault(f => f.Name == name);
		}

		private void BackUp(params string[] folders)
		{
			Program.Execute(_handler, CommandType.eClearBackupSetProxy);
			Program.Execute(_handler, CommandType.eCreateBackupSetProxy);
			foreach (string folder in folders)
			{
				if (folder.StartsWith("-"))
					Program.Execute(_handler, CommandType.eBackupSetExcludePath, "filename", folder.Substring(1));
				else
					Program.Execute(_handler, CommandType.eBackupSetIncludePath, "filename", folder);
			}
			lock (_app.Events)
				_app.Events.Clear();
			Program.Execute(_handler, CommandType.eBackupSetCommit);
			Assert.True(SpinWait.SpinUntil(() => Events().Contains("eBackupComplete val=1"), 10000));
		}

		[Fact]
		public void Backup_scan_uploads_new_and_changed_files_and_marks_deleted_ones()
		{
			Program.Execute(_handler, CommandType.eStartUserSession);
			string docs = MakeFolder("scan-docs");
			string skip = MakeFolder(Path.Combine("scan-docs", "skip"));
			string report = Path.Combine(docs, "report.txt");
			System.IO.File.WriteAllText(report, "first version of the report");
			System.IO.File.WriteAllText(Path.Combine(skip, "private.txt"), "not for backup");
			BackUp(docs, "-" + skip);

			Program.Execute(_handler, CommandType.eBackupRunManualScan);
			Assert.True(SpinWait.SpinUntil(() => ServerFile("report.txt") != null && ServerFile("report.txt").DataId > 0, 90000));
			Assert.Equal(System.IO.File.ReadAllBytes(report), _fixture.Server.Backup.Data(ServerFile("report.txt").DataId));
			Assert.Null(ServerFile("private.txt"));
			Assert.Null(ServerFile("skip"));

			long first = ServerFile("report.txt").DataId;
			System.IO.File.WriteAllText(report, "second, longer version of the report");
			Program.Execute(_handler, CommandType.eBackupRunManualScan);
			Assert.True(SpinWait.SpinUntil(() => ServerFile("report.txt").DataId != first, 90000));
			Assert.Equal(System.IO.File.ReadAllBytes(report), _fixture.Server.Backup.Data(ServerFile("report.txt").DataId));

			System.IO.File.Delete(report);
			Program.Execute(_handler, CommandType.eBackupRunManualScan);
			Assert.True(SpinWait.SpinUntil(() => ServerFile("report.txt").DeletedDate != DateTime.MinValue, 60000));
		}

		private static int _commandId = 800000;

		private object ExecuteObject(CommandType command, string name, object value)
		{
			int id = Interlocked.Increment(ref _commandId);
			_handler.CommandStart(command, id);
			if (name != null)
				_handler.CommandSetIntArgument(name, (int)value, id);
			object result = _handler.CommandExecuteObjectResponse(id);
			_handler.CommandFinished(id);
			return result;
		}

		private static long Stat(string key)
		{
			return Convert.ToInt64(Facade.GetSummaryStats()[key]);
		}

		[Fact]
		public void Status_reports_the_held_upload_and_resume_releases_it()
		{
			Program.Execute(_handler, CommandType.eStartUserSession);
			string pics = MakeFolder("status-pics");
			byte[] photo = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
			System.IO.File.WriteAllBytes(Path.Combine(pics, "photo.raw"), photo);
			Thread.Sleep(1100);
			BackUp(pics);

			Program.Execute(_handler, CommandType.ePauseResumeBackups);
			Program.Execute(_handler, CommandType.eBackupRunManualScan);
			Assert.True(SpinWait.SpinUntil(() => Stat("backupUploadCount") == 1, 60000));
			Assert.Equal(1L, Stat("backupCount"));
			Facade.StatusMonitorUpdate();
			Assert.Contains(Events(), e => e.StartsWith("BackupSetStatusLabel"));
			Assert.Equal(0, ServerFile("photo.raw").DataId);

			Program.Execute(_handler, CommandType.ePauseResumeBackups);
			Assert.True(SpinWait.SpinUntil(() => ServerFile("photo.raw").DataId > 0, 60000));
			Assert.Equal(photo, _fixture.Server.Backup.Data(ServerFile("photo.raw").DataId));
			Assert.True(SpinWait.SpinUntil(() => Stat("backupUploadCount") == 0, 10000));
		}

		[Fact]
		public void Nas_count_reaches_the_server_and_pending_changes_are_sent_after_a_restart()
		{
			Program.Execute(_handler, CommandType.eStartUserSession);
			Assert.Equal(1, Program.Execute(_handler, CommandType.eUpdateNasCount, "newCount", 2));
			var nas = (System.Collections.Hashtable)ExecuteObject(CommandType.eRetrieveNasSettings, null, null);
			Assert.Equal(2, nas["nasused"]);
			Assert.Equal(_fixture.Server.Data.Accounts.Single(a => a.Username == "alice").Clients.Count, nas["clientused"]);

			string notes = MakeFolder("pending-notes");
			string note = Path.Combine(notes, "note.txt");
			System.IO.File.WriteAllText(note, "written while the backup queue was held");
			Thread.Sleep(1100);
			BackUp(notes);
			Program.Execute(_handler, CommandType.ePauseResumeBackups);
			Program.Execute(_handler, CommandType.eBackupRunManualScan);
			Assert.True(SpinWait.SpinUntil(() => Stat("backupUploadCount") == 1, 60000));
			Program.Execute(_handler, CommandType.eStopUserSession);

			// The change is still in the metadata; the new session puts it back on the stack.
			Program.Execute(_handler, CommandType.eStartUserSession);
			Facade.RebuildChangeStack();
			Assert.True(SpinWait.SpinUntil(() => ServerFile("note.txt") != null && ServerFile("note.txt").DataId > 0, 90000));
			Assert.Equal(System.IO.File.ReadAllBytes(note), _fixture.Server.Backup.Data(ServerFile("note.txt").DataId));
		}

		[Fact]
		public void A_changed_file_is_uploaded_after_the_host_starts_again_on_the_same_cache()
		{
			Program.Execute(_handler, CommandType.eStartUserSession);
			string letters = MakeFolder("restart-letters");
			string letter = Path.Combine(letters, "letter.txt");
			System.IO.File.WriteAllText(letter, "first letter");
			BackUp(letters);
			Program.Execute(_handler, CommandType.eBackupRunManualScan);
			Assert.True(SpinWait.SpinUntil(() => ServerFile("letter.txt") != null && ServerFile("letter.txt").DataId > 0, 90000));
			Program.Execute(_handler, CommandType.eStopUserSession);

			// The host starts again: the welcome finds the cache and the session runs the integrity check.
			Facade.MainStartAsync();
			Assert.Equal((int)VerifyResult.Verified, Facade.VerifyUserAndPassword("alice", "alice-pw"));
			Assert.Equal(1, Facade.StartupShouldRunIntegrityCheck());
			Facade.StartupDidFinish();
			Program.Execute(_handler, CommandType.eStartUserSession);
			long first = ServerFile("letter.txt").DataId;
			System.IO.File.WriteAllText(letter, "second, longer letter");
			Program.Execute(_handler, CommandType.eBackupRunManualScan);
			Assert.True(SpinWait.SpinUntil(() => ServerFile("letter.txt").DataId != first, 90000));
			Assert.Equal(System.IO.File.ReadAllBytes(letter), _fixture.Server.Backup.Data(ServerFile("letter.txt").DataId));
		}

		[Fact]
		public void A_file_removed_while_the_host_was_stopped_is_deleted_on_the_server_at_the_next_start()
		{
			Program.Execute(_handler, CommandType.eStartUserSession);
			string papers = MakeFolder("restart-papers");
			string kept = Path.Combine(papers, "kept.txt");
			string gone = Path.Combine(papers, "gone.txt");
			System.IO.File.WriteAllText(kept, "stays on disk");
			System.IO.File.WriteAllText(gone, "removed while stopped");
			BackUp(papers);
			Program.Execute(_handler, CommandType.eBackupRunManualScan);
			Assert.True(SpinWait.SpinUntil(() => ServerFile("gone.txt") != null && ServerFile("gone.txt").DataId > 0 && ServerFile("kept.txt") != null && ServerFile("kept.txt").DataId > 0, 90000));
			Program.Execute(_handler, CommandType.eStopUserSession);
			System.IO.File.Delete(gone);

			Facade.MainStartAsync();
			Assert.Equal((int)VerifyResult.Verified, Facade.VerifyUserAndPassword("alice", "alice-pw"));
			Assert.Equal(1, Facade.StartupShouldRunIntegrityCheck());
			Facade.StartupDidFinish();
			Program.Execute(_handler, CommandType.eStartUserSession);
			Assert.True(SpinWait.SpinUntil(() => ServerFile("gone.txt").DeletedDate != DateTime.MinValue, 60000));
			Assert.Equal(DateTime.MinValue, ServerFile("kept.txt").DeletedDate);
		}
	}
}
