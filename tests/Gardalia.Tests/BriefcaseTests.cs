using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Gardalia.Mac;
using Gardalia.Objects;
using GardaliaHost;
using GardaliaServer;
using Program = GardaliaHost.Program;
using Xunit;

namespace Gardalia.Tests
{
	/// <summary>
	/// The briefcase jobs as the native application runs them for a briefcase account: log in,
	/// register, choose the cache, pre-sync, then the file-system calls and the commands.
	/// </summary>
	[Collection("Gardalia")]
	public class BriefcaseTests : IDisposable
	{
		private const uint Read = 0x80000000, Write = 0x40000000;

		private readonly ServerFixture _fixture;
		private readonly NativeApp _app;
		private readonly CommandHandler _handler = new CommandHandler();
		private readonly AccountRecord _account;
		private readonly Gardalia.Objects.File _docs, _note;

		public BriefcaseTests(ServerFixture fixture)
		{
			_fixture = fixture;
			// Each test has an account of its own, so its briefcase starts as the test sets it.
			string user = "brief" + Guid.NewGuid().ToString("N").Substring(0, 8);
			_account = new AccountRecord { Id = 2000 + fixture.Server.Data.Accounts.Count, Username = user, Password = "pw", SubDomain = user, Domain = "brief.example", GardaliaEnabled = true, SharingEnabled = true, RootId = Guid.NewGuid().ToString("N"), MaxClients = 5 };
			lock (fixture.Server.Data)
				fixture.Server.Data.Accounts.Add(_account);
			_docs = fixture.Server.Briefcase.AddItem(_account, null, "Docs", null);
			_note = fixture.Server.Briefcase.AddItem(_account, _docs.Id, "note.txt", Encoding.UTF8.GetBytes("from the server"));

			string home = Path.Combine(fixture.Folder, user);
			_app = new NativeApp(Path.Combine(home, "settings.txt"), "127.0.0.1");
			NativeHost.Current = _app;
			Facade.MainStartAsync();
			Assert.Equal((int)VerifyResult.Verified, Facade.VerifyUserAndPassword(user, "pw"));
			Assert.Equal((int)ClientIdentResult.Success, Program.Execute(_handler, CommandType.eGetClientIdent, "MachineName", "brief-mac"));
			Program.Execute(_handler, CommandType.eSetCacheLocation, "CacheLocation", Path.Combine(home, "cache"));
		}

		public void Dispose()
		{
			Program.Execute(_handler, CommandType.eStopUserSession);
		}

		private void PreSync()
		{
			Assert.Equal(1, Facade.StartupShouldRunPresync());
			Program.Execute(_handler, CommandType.eStartPreSync);
			Facade.StartupDidFinish();
			Program.Execute(_handler, CommandType.eStartUserSession);
		}

		private static string ReadAll(string path)
		{
			int handle = Facade.MacFUSEOpenFileAtPath(path, Read, 0, 0);
			Assert.True(handle > 0, "open " + path + ": " + handle);
			IntPtr buffer = Marshal.AllocHGlobal(4096);
			try
			{
				int n = Facade.MacFUSEReadFileAtPath(path, handle, buffer, 4096, 0);
				Assert.True(n >= 0, "read " + path + ": " + n);
				var bytes = new byte[n];
				Marshal.Copy(buffer, bytes, 0, n);
				return Encoding.UTF8.GetString(bytes);
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
				Facade.MacFUSECloseFile(path, handle);
			}
		}

		private static void WriteAll(string path, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			int handle = Facade.MacFUSEOpenFileAtPath(path, Read | Write, 0, 0);
			Assert.True(handle > 0, "open " + path + ": " + handle);
			IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);
			try
			{
				Marshal.Copy(bytes, 0, buffer, bytes.Length);
				Assert.Equal(bytes.Length, Facade.MacFUSEWriteFile(path, handle, buffer, (ulong)bytes.Length, 0));
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
				Facade.MacFUSECloseFile(path, handle);
			}
		}

		private Gardalia.Objects.File OnServer(Func<Gardalia.Objects.File, bool> match)
		{
			Gardalia.Objects.File found = null;
			SpinWait.SpinUntil(() => (found = _fixture.Server.Briefcase.Items(_account).FirstOrDefault(match)) != null, 20000);
			return found;
		}

		[Fact]
		public void PreSync_builds_the_local_briefcase_tree_with_progress()
		{
			PreSync();

			Assert.Contains("PreSyncStarted", _app.Events);
			Assert.Contains("PreSyncSetTotalItems", _app.Events);
			Assert.Contains("PreSyncFinished", _app.Events);
			Assert.Equal(new[] { "Docs" }, Facade.MacFUSEGetContentsOfDirectory("/"));
			Assert.Equal(new[] { "note.txt" }, Facade.MacFUSEGetContentsOfDirectory("/Docs"));
			ulong created, modified;
			long size;
			int isDirectory, permissions;
			Assert.Equal(0, Facade.MacFUSEGetFileAttributes("/Docs/note.txt", out created, out modified, out size, out isDirectory, out permissions));
			Assert.Equal(0, isDirectory);
			Assert.Equal(15, size);
		}

		[Fact]
		public void File_calls_change_the_briefcase_and_reach_the_server()
		{
			PreSync();

			Assert.Equal(0, Facade.MacFUSECreateItemAtPath("/Docs/new.txt", Write, 0, 0));
			WriteAll("/Docs/new.txt", "written here");
			Assert.Equal("written here", ReadAll("/Docs/new.txt"));
			Assert.Equal(new[] { "new.txt", "note.txt" }, Facade.MacFUSEGetContentsOfDirectory("/Docs").OrderBy(n => n).ToArray());
			Gardalia.Objects.File uploaded = OnServer(f => f.Name == "new.txt" && f.Uploaded);
			Assert.NotNull(uploaded);
			Assert.Equal("written here", Encoding.UTF8.GetString(_fixture.Server.Briefcase.Data(uploaded.DataId)));
			Assert.True(SpinWait.SpinUntil(() => Facade.MacFUSEGetFileSyncStatus("/Docs/new.txt") == 0, 20000));

			Assert.Equal(0, Facade.MacFUSECreateItemAtPath("/Moved", Write, (uint)FileAttributes.Directory, 0));
			Assert.Equal(0, Facade.MacFUSEMoveItemAtPath("/Docs/new.txt", "/Moved/renamed.txt"));
			Assert.Equal(new[] { "renamed.txt" }, Facade.MacFUSEGetContentsOfDirectory("/Moved"));
			Gardalia.Objects.File folder = OnServer(f => f.Name == "Moved");
			Assert.NotNull(OnServer(f => f.Id == uploaded.Id && f.Name == "renamed.txt" && f.ParentId == folder.Id));

			Assert.Equal(0, Facade.MacFUSESetAttributesOfItemAtPath("/Moved/renamed.txt", 0, 0, 1700000000, 7));
			ulong created, modified;
			long size;
			int isDirectory, permissions;
			Assert.Equal(0, Facade.MacFUSEGetFileAttributes("/Moved/renamed.txt", out created, out modified, out size, out isDirectory, out permissions));
			Assert.Equal(1700000000UL, modified);
			Assert.Equal(7, size);
			Assert.Equal("written", ReadAll("/Moved/renamed.txt"));
			Assert.NotNull(OnServer(f => f.Id == uploaded.Id && f.Size == 7 && f.Uploaded));

			Assert.Equal(0, Facade.MacFUSERemoveItemAtPath("/Docs/note.txt"));
			Assert.Equal(-2, Facade.MacFUSEGetFileAttributes("/Docs/note.txt", out created, out modified, out size, out isDirectory, out permissions));
			Assert.True(SpinWait.SpinUntil(() => _fixture.Server.Briefcase.Items(_account).All(f => f.Id != _note.Id), 20000));
		}
	
		private object ExecuteObject(CommandType command, params object[] args)
		{
			int id = Start(command, args);
			object result = _handler.CommandExecuteObjectResponse(id);
			_handler.CommandFinished(id);
			return result;
		}

		private string ExecuteString(CommandType command)
		{
			int id = Start(command);
			string result = _handler.CommandExecuteStringResponse(id);
			_handler.CommandFinished(id);
			return result;
		}

		private int _nextId = 100000;

		private int Start(CommandType command, params object[] args)
		{
			int id = Interlocked.Increment(ref _nextId);
			_handler.CommandStart(command, id);
			for (int i = 0; i + 1 < args.Length; i += 2)
				_handler.CommandSetArgument((string)args[i], args[i + 1], id);
			return id;
		}

		[Fact]
		public void Comments_are_added_listed_and_removed()
		{
			PreSync();

			Assert.Equal(1, Program.Execute(_handler, CommandType.eAddFileComment, "filename", "/Docs/note.txt", "comment", "looks good"));
			var comments = (FileComment[])ExecuteObject(CommandType.eRetrieveFileComments, "filename", "/Docs/note.txt");
			FileComment comment = Assert.Single(comments);
			Assert.Equal("looks good", comment.Comment);
			Assert.Equal(_note.Id, comment.FileId);
			Assert.Empty((FileComment[])ExecuteObject(CommandType.eRetrieveFileComments, "filename", "/Docs"));

			Assert.Equal(1, Program.Execute(_handler, CommandType.eRemoveFileComment, "filename", "/Docs/note.txt", "commentId", comment.Id));
			Assert.Empty((FileComment[])ExecuteObject(CommandType.eRetrieveFileComments, "filename", "/Docs/note.txt"));
			Assert.Equal(0, Program.Execute(_handler, CommandType.eRemoveFileComment, "filename", "/Docs/note.txt", "commentId", comment.Id));
		}

		[Fact]
		public void The_host_program_prints_a_files_comments_with_their_text()
		{
			string home = Path.Combine(_fixture.Folder, _account.Username + "-host");
			var output = new ConcurrentQueue<string>();
			using (Process host = HostProcess.Start(_account.Username, "pw", home, "host-mac", output.Enqueue))
			{
				try
				{
					Assert.True(SpinWait.SpinUntil(() => output.Contains("session started"), 60000), string.Join("\n", output));
					host.StandardInput.WriteLine("eAddFileComment filename=/Docs/note.txt comment=Nice");
					host.StandardInput.WriteLine("eRetrieveFileComments:object filename=/Docs/note.txt");
					Assert.True(SpinWait.SpinUntil(() => output.Any(line => line.StartsWith("eRetrieveFileComments: [{") && line.Contains("Comment=Nice")), 30000), string.Join("\n", output));
				}
				finally
				{
					HostProcess.Quit(host);
				}
			}
		}

		[Fact]
		public void Files_are_shared_and_unshared_and_the_address_book_keeps_the_addresses()
		{
			PreSync();

			Program.Execute(_handler, CommandType.eShareFiles, "filelist", new[] { "/Docs/note.txt" }, "addresslist", new[] { "ann@mail.example" },
				"sharetype", (int)ShareType.Private, "store", 1, "message", "see this");
			Assert.Contains(_app.Events, e => e.StartsWith("eSharedFilesDone") && e.Contains("/Docs/note.txt"));
			Gardalia.Objects.File shared = _fixture.Server.Briefcase.Record(_account, _note.Id);
			Assert.Equal(ShareType.Private, shared.ShareType);
			Assert.Equal(shared.ShareId, LanveVan.Startup.UserSession.MetadataHandler.LoadFileData(_note.Id).ShareId);
			Assert.Equal(new[] { "ann@mail.example" }, Program.ExecuteArray(_handler, CommandType.eGetShareAddressBook));

			Program.Execute(_handler, CommandType.eCreateBusinessShare, "filelist", new[] { "/Docs" }, "sharename", "team docs", "sharetype", (int)ShareType.Public,
				"firstnames", new[] { "Bo" }, "lastnames", new[] { "Lind" }, "emails", new[] { "bo@mail.example" });
			Assert.NotEqual(0, LanveVan.Startup.UserSession.MetadataHandler.LoadFileData(_docs.Id).ShareId);
			Program.ExecuteArray(_handler, CommandType.eBeginGetShareAddressBook);
			Assert.True(SpinWait.SpinUntil(() => _app.Events.Any(e => e.StartsWith("eEndGetShareAddressBook") && e.Contains("bo@mail.example") && e.Contains("ann@mail.example")), 10000));

			Program.Execute(_handler, CommandType.eStopSharingFiles, "filelist", new[] { "/Docs/note.txt" });
			Assert.Contains(_app.Events, e => e.StartsWith("eStopSharingFilesDone") && e.Contains("val=1"));
			Assert.Equal(ShareType.None, _fixture.Server.Briefcase.Record(_account, _note.Id).ShareType);
			Assert.Equal(0, LanveVan.Startup.UserSession.MetadataHandler.LoadFileData(_note.Id).ShareId);
		}

		[Fact]
		public void Web_portal_urls_come_from_the_account_domain()
		{
			PreSync();

			string portal = "https://" + _account.SubDomain + ".brief.example/";
			Assert.Equal(portal, ExecuteString(CommandType.eGetOpenWebPortalURL));
			Assert.Equal(portal, ExecuteString(CommandType.eGetShareURLFormat));
			Assert.StartsWith(portal, ExecuteString(CommandType.eGetUpdateAccountURL));
			Assert.StartsWith(portal, ExecuteString(CommandType.eGetBUExclusionPagelURL));
		}
	
		private string LocalCopy(string id)
		{
			string path = LanveVan.Startup.UserSession.MetadataHandler.LoadFileData(id).FullDataPath;
			try
			{
				return System.IO.File.ReadAllText(path);
			}
			catch (IOException)
			{
				// Not there, or still being written.
				return null;
			}
		}

		[Fact]
		public void Files_are_made_online_and_local_opened_and_uploaded_by_command()
		{
			PreSync();
			Assert.Null(LocalCopy(_note.Id));

			Program.Execute(_handler, CommandType.eMakeFilesLocal, "identifier", 1, "filelist", new[] { "/Docs/note.txt" });
			Assert.True(SpinWait.SpinUntil(() => LocalCopy(_note.Id) == "from the server" && !LanveVan.Startup.UserSession.MetadataHandler.LoadFileData(_note.Id).Online, 20000));
			Assert.Equal("from the server", ReadAll("/Docs/note.txt"));

			Program.Execute(_handler, CommandType.eMakeFilesOnline, "identifier", 2, "filelist", new[] { "/Docs/note.txt" });
			Assert.True(LanveVan.Startup.UserSession.MetadataHandler.LoadFileData(_note.Id).Online);
			Assert.Null(LocalCopy(_note.Id));

			Program.Execute(_handler, CommandType.eDoOpenFileOperation, "filename", "/Docs/note.txt", "options", (int)FileOpenOptions.OpenLocal, "alwaysuseselection", 0);
			Assert.True(SpinWait.SpinUntil(() => LocalCopy(_note.Id) == "from the server", 20000));

			string outside = Path.Combine(_fixture.Folder, _account.Username, "report.txt");
			System.IO.File.WriteAllText(outside, "queued for upload");
			Program.Execute(_handler, CommandType.eQueueForUpload, "identifier", 3, "filelist", new[] { outside }, "destination", "/Docs");
			Assert.Contains("eQueueForUploadComplete", _app.Events);
			Gardalia.Objects.File uploaded = OnServer(f => f.Name == "report.txt" && f.Uploaded);
			Assert.NotNull(uploaded);
			Assert.Equal(_docs.Id, uploaded.ParentId);
			Assert.Equal("queued for upload", Encoding.UTF8.GetString(_fixture.Server.Briefcase.Data(uploaded.DataId)));
		}
	
		[Fact]
		public void A_download_is_aborted_by_command()
		{
			Gardalia.Objects.File big = _fixture.Server.Briefcase.AddItem(_account, _docs.Id, "big.bin", new byte[400000]);
			PreSync();
			// Slowed to ten seconds, so the abort comes while the data flows.
			LanveVan.Startup.UserSession.Config.ThrottleBytesDown = 40000;
			Program.Execute(_handler, CommandType.eUpdateBandwidth);

			Assert.True(SpinWait.SpinUntil(() =>
			{
				Program.Execute(_handler, CommandType.eDoOpenFileOperation, "filename", "/Docs/big.bin", "options", (int)FileOpenOptions.OpenLocal, "alwaysuseselection", 0);
				return SpinWait.SpinUntil(() => _app.Events.Any(e => e.StartsWith("eDownloadProgressStart")), 2000);
			}, 30000));
			Assert.True(SpinWait.SpinUntil(() => _app.Events.Any(e => e.StartsWith("eDownloadProgressUpdate")), 30000));
			Program.Execute(_handler, CommandType.eAbortTransfer, "identifier", big.Id);
			Assert.True(SpinWait.SpinUntil(() => _app.Events.Any(e => e.StartsWith("eDownloadProgressFinished") && e.Contains("didcomplete=0")), 20000));
			Assert.Null(LocalCopy(big.Id));
		}

		[Fact]
		public void Changes_made_on_the_server_come_down()
		{
			PreSync();

			Gardalia.Objects.File later = _fixture.Server.Briefcase.AddItem(_account, _docs.Id, "later.txt", Encoding.UTF8.GetBytes("added elsewhere"));
			_fixture.Server.Backup.Handle(_account, new Message(MessageCode.DeleteFile, _note));
			Assert.True(SpinWait.SpinUntil(() => Facade.MacFUSEGetContentsOfDirectory("/Docs").SequenceEqual(new[] { "later.txt" }), 90000));
			ulong created, modified;
			long size;
			int isDirectory, permissions;
			Assert.Equal(0, Facade.MacFUSEGetFileAttributes("/Docs/later.txt", out created, out modified, out size, out isDirectory, out permissions));
			Assert.Equal(15, size);
			Assert.Equal(later.Id, LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath("/Docs/later.txt").Id);
		}

		[Fact]
		public void Peers_of_one_account_find_each_other_and_one_fetches_a_file_from_the_other()
		{
			// The account's other computer: the host program with LAN transfers on, which opens the
			// file locally.
			string peerHome = Path.Combine(_fixture.Folder, _account.Username + "-peer");
			Directory.CreateDirectory(peerHome);
			System.IO.File.WriteAllText(Path.Combine(peerHome, "settings.txt"), "4/" + _account.Username + "/EnableLanTransfer\tSystem.Int32\t1\n");
			var started = new ManualResetEventSlim();
			using (Process peer = HostProcess.Start(_account.Username, "pw", peerHome, "peer-mac", line => { if (line == "session started") started.Set(); }))
			{
				try
				{
					Assert.True(started.Wait(60000), "the peer's session did not start");
					// Opened again while its downloads are still offline, as one does.
					Func<bool> peerHasIt = () => Directory.EnumerateFiles(Path.Combine(peerHome, "cache"), "note.txt", SearchOption.AllDirectories).Any(f => { try { return System.IO.File.ReadAllText(f) == "from the server"; } catch (IOException) { return false; } });
					Assert.True(SpinWait.SpinUntil(() =>
					{
						peer.StandardInput.WriteLine("eDoOpenFileOperation filename=/Docs/note.txt options:int={0} alwaysuseselection:int=0", (int)FileOpenOptions.OpenLocal);
						return SpinWait.SpinUntil(peerHasIt, 5000);
					}, 60000), "the peer has no local copy");

					PreSync();
					LanveVan.Startup.UserSession.Config.EnableP2P = true;
					Program.Execute(_handler, CommandType.eUpdateP2PState);
					PeerInfo[] peers = null;
					Assert.True(SpinWait.SpinUntil(() => (peers = LanveVan.Startup.UserSession.SynchronisationHandler.GetPeerList()).Length == 1, 20000), "no peer seen");
					Assert.NotEqual(LanveVan.Startup.UserSession.Config.ClientIdent, peers[0].ClientIdent);

					// The server's copy is spoilt, so the file can only come whole from the peer.
					Array.Clear(_fixture.Server.Briefcase.Data(_note.DataId));
					Program.Execute(_handler, CommandType.eMakeFilesLocal, "identifier", 1, "filelist", new[] { "/Docs/note.txt" });
					Assert.True(SpinWait.SpinUntil(() => LocalCopy(_note.Id) == "from the server", 30000), "not fetched from the peer");

					Program.Execute(_handler, CommandType.eP2PChangePeerEnabledState, "clientIndent", peers[0].ClientIdent, "excluded", 1);
					Program.Execute(_handler, CommandType.eMakeFilesOnline, "identifier", 2, "filelist", new[] { "/Docs/note.txt" });
					Program.Execute(_handler, CommandType.eMakeFilesLocal, "identifier", 3, "filelist", new[] { "/Docs/note.txt" });
					Assert.False(SpinWait.SpinUntil(() => LocalCopy(_note.Id) != null, 10000), "fetched from a disabled peer");
				}
				finally
				{
					HostProcess.Quit(peer);
				}
			}
		}

		[Fact]
		public void Online_files_are_fetched_when_the_file_calls_open_them()
		{
			_fixture.Server.Briefcase.AddItem(_account, _docs.Id, "other.txt", Encoding.UTF8.GetBytes("also from the server"));
			PreSync();
			Assert.True(SpinWait.SpinUntil(() => LanveVan.Startup.UserSession.SynchronisationHandler.DownloadsOnline, 30000));

			Assert.Null(LocalCopy(_note.Id));
			Assert.Equal("from the server", ReadAll("/Docs/note.txt"));
			WriteAll("/Docs/other.txt", "ALSO");
			Assert.Equal("ALSO from the server", ReadAll("/Docs/other.txt"));
		}

		[Fact]
		public void A_folder_that_is_not_there_is_not_listed()
		{
			PreSync();

			Assert.Null(Facade.MacFUSEGetContentsOfDirectory("/NoSuchFolder"));
		}

		[Fact]
		public void Share_info_is_updated_from_the_server()
		{
			PreSync();

			Program.Execute(_handler, CommandType.eShareFiles, "filelist", new[] { "/Docs/note.txt" }, "addresslist", new[] { "ann@mail.example" },
				"sharetype", (int)ShareType.Private, "store", 0, "message", "see this");
			Program.Execute(_handler, CommandType.eUpdateShareInfo, "filelist", new[] { "/Docs/note.txt" });
			Assert.Contains(_app.Events, e => e.StartsWith("eUpdateShareInfoSuccess") && e.Contains("addresslist=[ann@mail.example]") && e.Contains("sharetype=2"));

			Program.Execute(_handler, CommandType.eCreateBusinessShare, "filelist", new[] { "/Docs" }, "sharename", "team docs", "sharetype", (int)ShareType.Public,
				"firstnames", new[] { "Bo" }, "lastnames", new[] { "Lind" }, "emails", new[] { "bo@mail.example" });
			Program.Execute(_handler, CommandType.eUpdateBusinessShareInfo, "filelist", new[] { "/Docs" });
			Assert.Contains(_app.Events, e => e.StartsWith("eUpdateShareInfoSuccess") && e.Contains("ShareName=team docs") && e.Contains("firstnames=[Bo]") && e.Contains("emails=[bo@mail.example]"));
		}

		[Fact]
		public void A_disabled_peer_stays_disabled_after_a_restart()
		{
			PreSync();

			Program.Execute(_handler, CommandType.eP2PChangePeerEnabledState, "clientIndent", "peer-ident", "excluded", 1);
			Program.Execute(_handler, CommandType.eStopUserSession);
			Program.Execute(_handler, CommandType.eStartUserSession);
			Assert.Equal(new[] { "peer-ident" }, LanveVan.Startup.UserSession.MetadataHandler.GetExcludedPeers());
		}

		[Fact]
		public void A_removed_folder_with_a_file_made_here_is_deleted_on_the_server()
		{
			PreSync();
			Assert.Equal(0, Facade.MacFUSECreateItemAtPath("/Trip", Write, (uint)FileAttributes.Directory, 0));
			Assert.Equal(0, Facade.MacFUSECreateItemAtPath("/Trip/plan.txt", Write, 0, 0));
			WriteAll("/Trip/plan.txt", "the plan");
			Gardalia.Objects.File plan = OnServer(f => f.Name == "plan.txt" && f.Uploaded);
			Gardalia.Objects.File trip = OnServer(f => f.Name == "Trip");

			// The folder's delete sends its file's delete first, then waits in the retry queue.
			Assert.Equal(0, Facade.MacFUSERemoveItemAtPath("/Trip"));
			Assert.True(SpinWait.SpinUntil(() => _fixture.Server.Briefcase.Items(_account).All(f => f.Id != trip.Id && f.Id != plan.Id), 60000));
		}

		[Fact]
		public void A_rename_and_a_delete_from_another_client_move_and_remove_the_local_copy()
		{
			PreSync();
			Program.Execute(_handler, CommandType.eMakeFilesLocal, "identifier", 1, "filelist", new[] { "/Docs/note.txt" });
			Assert.True(SpinWait.SpinUntil(() => LocalCopy(_note.Id) == "from the server", 20000));

			// The other client's rename and delete, as the server receives them.
			var renamed = new Gardalia.Objects.File(_fixture.Server.Briefcase.Record(_account, _note.Id).Pack()) { Name = "moved.txt" };
			_fixture.Server.Backup.Handle(_account, new Message(MessageCode.UpdateFileDetails, renamed));
			string moved = LanveVan.Startup.UserSession.MetadataHandler.BasePath + "/Docs/moved.txt";
			Assert.True(SpinWait.SpinUntil(() => System.IO.File.Exists(moved), 90000));
			GardaliaFileData local = LanveVan.Startup.UserSession.MetadataHandler.LoadFileData(_note.Id);
			Assert.Equal("/Docs/moved.txt", local.Path);
			Assert.Equal("from the server", System.IO.File.ReadAllText(moved));

			_fixture.Server.Backup.Handle(_account, new Message(MessageCode.DeleteFile, renamed));
			Assert.True(SpinWait.SpinUntil(() => Facade.MacFUSEGetContentsOfDirectory("/Docs").Length == 0, 90000));
			Assert.False(System.IO.File.Exists(local.FullDataPath));
		}

		/// <summary>
		/// The host, which runs an action on the library's thread when the library logs a line
		/// holding the text given.
		/// </summary>
		private sealed class HostWatchingLog : INativeHost
		{
			private readonly INativeHost _host;
			private readonly string _line;
			private Action _action;

			public HostWatchingLog(INativeHost host, string line, Action action)
			{
				_host = host;
				_line = line;
				_action = action;
			}

			public object Call(string name, object[] args)
			{
				if (name == "LogVerbose" && ((string)args[0]).Contains(_line))
					Interlocked.Exchange(ref _action, null)?.Invoke();
				return _host.Call(name, args);
			}
		}

		[Fact]
		public void A_rename_while_the_uploaded_file_comes_back_down_is_kept()
		{
			PreSync();
			Assert.Equal(0, Facade.MacFUSECreateItemAtPath("/Docs/new.txt", Write, 0, 0));
			WriteAll("/Docs/new.txt", "written here");
			Gardalia.Objects.File uploaded = OnServer(f => f.Name == "new.txt" && f.Uploaded);
			GardaliaFileData local = LanveVan.Startup.UserSession.MetadataHandler.LoadFileData(uploaded.Id);

			// The next down-sync brings the uploaded file back. The user renames the file as that
			// down-sync loads its local record, which goes on once the new name is in the record.
			int renamed = 1;
			var started = new ManualResetEventSlim();
			NativeHost.Current = new HostWatchingLog(_app, "[DownSyncFileUpdateObject] FileDetails() _serverfile.Id = " + uploaded.Id, () =>
			{
				var rename = new Thread(() => renamed = Facade.MacFUSEMoveItemAtPath("/Docs/new.txt", "/Docs/renamed.txt"));
				rename.Start();
				SpinWait.SpinUntil(() => local.FileName == "renamed.txt" || !rename.IsAlive);
				started.Set();
			});
			Assert.True(started.Wait(60000), "no down-sync of the uploaded file");
			Assert.True(SpinWait.SpinUntil(() => renamed == 0 && !local.HasChanged, 20000));
			Assert.Equal(new[] { "note.txt", "renamed.txt" }, Facade.MacFUSEGetContentsOfDirectory("/Docs").OrderBy(n => n).ToArray());
			Assert.NotNull(OnServer(f => f.Id == uploaded.Id && f.Name == "renamed.txt"));
		}
	}
}
