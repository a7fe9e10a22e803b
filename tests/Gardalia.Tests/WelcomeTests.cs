using System;
using System.IO;
using System.Linq;
using System.Net;
using Gardalia.Mac;
using Gardalia.Objects;
using Gardalia.Objects.Security;
using GardaliaHost;
using GardaliaServer;
using Program = GardaliaHost.Program;
using Xunit;

namespace Gardalia.Tests
{
	/// <summary>
	/// Starts the server stand-in on 127.0.0.1 (ports 443 and 50234, the certificate made by
	/// .ci/setup/gardalia.sh) over a fresh accounts file.
	/// </summary>
	public sealed class ServerFixture : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "gardalia-tests-" + Guid.NewGuid().ToString("N"));
		public readonly Server Server;

		public ServerFixture()
		{
			Directory.CreateDirectory(Folder);
			var data = new ServerData();
			data.Accounts.Add(new AccountRecord { Id = 1001, Username = "alice", Password = "alice-pw", SubDomain = "alice", AutoLogin = "alice-auto", Domain = "cloudfiles.example", BackupEnabled = true, RootId = "0123456789abcdef0123456789abcdef", MaxClients = 20 });
			data.Accounts.Add(new AccountRecord { Id = 1002, Username = "bob", Password = "bob-pw", BackupEnabled = true, MaxClients = 1 });
			data.Accounts[1].Clients.Add(new ClientRecord { UniqueId = "11112222333344445555666677778888", Label = "old-mac", CompIdent = "old" });
			string path = Path.Combine(Folder, "accounts.json");
			data.Save(path);
			Server = new Server(IPAddress.Loopback, path, Environment.GetEnvironmentVariable("GARDALIA_SERVER_CERT") ?? "/etc/gardalia-server/server.pfx");
		}

		public void Dispose()
		{
			Server.Dispose();
			Directory.Delete(Folder, true);
		}
	}

	/// <summary>
	/// Every Gardalia test class runs in this collection, one at a time, over one server: the
	/// library's start state (Startup, NativeHost) is static.
	/// </summary>
	[CollectionDefinition("Gardalia")]
	public class GardaliaCollection : ICollectionFixture<ServerFixture>
	{
	}

	/// <summary>
	/// The welcome jobs as the native application runs them: Facade and CommandHandler calls, with
	/// the host stand-in receiving the library's calls and keeping the settings.
	/// </summary>
	[Collection("Gardalia")]
	public class WelcomeTests
	{
		private readonly ServerFixture _fixture;
		private readonly NativeApp _app;
		private readonly CommandHandler _handler = new CommandHandler();

		public WelcomeTests(ServerFixture fixture)
		{
			_fixture = fixture;
			_app = new NativeApp(Path.Combine(fixture.Folder, Guid.NewGuid().ToString("N"), "settings.txt"), "127.0.0.1");
			NativeHost.Current = _app;
			Facade.MainStartAsync();
		}

		private object Setting(string user, string key)
		{
			return _app.Read(string.Format("4/{0}/{1}", user, key), null);
		}

		private AccountRecord Account(string user)
		{
			return _fixture.Server.Data.Accounts.Single(a => a.Username == user);
		}

		[Fact]
		public void Start_answers_the_welcome_flags_and_urls_for_the_account()
		{
			Assert.Equal("https://signup.cloudfiles.example", Facade.StartupVerifyAccountUpgradeUrl());

			Assert.Equal((int)VerifyResult.Verified, Facade.VerifyUserAndPassword("alice", "alice-pw"));

			Assert.Equal(1, Facade.StartupIsNewClientIdentRequired());
			Assert.Equal(1, Facade.StartupShouldShowWelcomeOptions());
			// Neither briefcase nor team folders: nothing to pre-sync.
			Assert.Equal(0, Facade.StartupShouldRunPresync());
			Assert.Equal(0, Facade.StartupShouldRunIntegrityCheck());
			Assert.Equal("https://alice.cloudfiles.example/alogin/alice-auto/settings/", Facade.StartupSettingsUrl());
			Assert.Equal("https://alice.cloudfiles.example/alogin/alice-auto/clientfail/", Facade.StartupVerifyAccountUpgradeUrl());
		}

		[Fact]
		public void Log_in_verifies_against_the_server_and_stores_the_account_settings()
		{
			short status, type;
			Assert.Equal((int)VerifyResult.Verified, Facade.StartupConnectWithUsernameAndPassword("alice", "alice-pw", out status, out type));
			Assert.Equal(AccountStatus.Active, (AccountStatus)status);
			Assert.Equal(AccountType.Standard, (AccountType)type);

			Assert.Equal("alice", _app.Read("LastUsedUserName", null));
			Assert.Equal(1001, Convert.ToInt32(Setting("alice", "AccountId")));
			Assert.Equal("cloudfiles.example", Setting("alice", "BaseDomain"));
			Assert.True(Convert.ToBoolean(Setting("alice", "AllowBackup")));
		}

		[Fact]
		public void The_maintenance_url_is_empty_until_a_log_in_succeeds()
		{
			Assert.Equal("", Facade.StartupMaintenanceDetailsUrl());
			Assert.Equal((int)VerifyResult.Failed, Facade.VerifyUserAndPassword("alice", "wrong"));
			Assert.Equal("", Facade.StartupMaintenanceDetailsUrl());

			Assert.Equal((int)VerifyResult.Verified, Facade.VerifyUserAndPassword("alice", "alice-pw"));
			Assert.Equal("https://alice.cloudfiles.example/alogin/alice-auto", Facade.StartupMaintenanceDetailsUrl());
		}

		[Fact]
		public void Log_in_with_a_wrong_password_is_refused_and_stores_nothing()
		{
			short status, type;
			Assert.Equal((int)VerifyResult.Failed, Facade.StartupConnectWithUsernameAndPassword("alice", "wrong", out status, out type));
			Assert.Equal((int)VerifyResult.Failed, Facade.VerifyUserAndPassword("nobody", "alice-pw"));
			Assert.Null(Setting("alice", "AccountId"));
		}

		[Fact]
		public void Log_in_without_a_server_reports_a_connection_error()
		{
			// Nothing listens on 127.0.0.2, so every connect is refused.
			_app.ServerAddress = "127.0.0.2";
			Facade.MainStartAsync();
			Assert.Equal((int)VerifyResult.ConnectionError, Facade.VerifyUserAndPassword("alice", "alice-pw"));
		}

		[Fact]
		public void Client_ident_registers_this_computer_on_the_account()
		{
			Assert.Equal((int)VerifyResult.Verified, Facade.VerifyUserAndPassword("alice", "alice-pw"));

			Assert.Equal((int)ClientIdentResult.Success, Program.Execute(_handler, CommandType.eGetClientIdent, "MachineName", "test-mac"));

			ClientRecord registered = Account("alice").Clients.Single(c => c.Label == "test-mac");
			Assert.Equal(registered.UniqueId, Setting("alice", "ClientIdent"));

			// The next log-in finds the ident valid.
			Facade.MainStartAsync();
			Assert.Equal((int)VerifyResult.Verified, Facade.VerifyUserAndPassword("alice", "alice-pw"));
			Assert.Equal(0, Facade.StartupIsNewClientIdentRequired());
		}

		[Fact]
		public void Client_ident_on_a_full_account_lists_the_computers_and_replaces_the_chosen_one()
		{
			Assert.Equal((int)VerifyResult.Verified, Facade.VerifyUserAndPassword("bob", "bob-pw"));

			Assert.Equal((int)ClientIdentResult.TooManyClients, Program.Execute(_handler, CommandType.eGetClientIdent, "MachineName", "new-mac"));
			Assert.Equal(new[] { "old-mac" }, Program.ExecuteArray(_handler, CommandType.eGetClientIdentList));
			Assert.Equal((int)ClientIdentResult.Success, Program.Execute(_handler, CommandType.eGetClientIdentWithRemove, "MachineName", "new-mac", "identifier", 0));

			ClientRecord only = Account("bob").Clients.Single();
			Assert.Equal("new-mac", only.Label);
			Assert.Equal(only.UniqueId, Setting("bob", "ClientIdent"));

			// Another computer takes the listed slot first: the ident chosen here is then unknown
			// to the server and the replacement fails, leaving the account as it was.
			Assert.Equal((int)ClientIdentResult.TooManyClients, Program.Execute(_handler, CommandType.eGetClientIdent, "MachineName", "newer-mac"));
			only.UniqueId = Guid.NewGuid().ToString("N");
			Assert.Equal((int)ClientIdentResult.Failed, Program.Execute(_handler, CommandType.eGetClientIdentWithRemove, "MachineName", "newer-mac", "identifier", 0));
			Assert.Equal("new-mac", Account("bob").Clients.Single().Label);
		}

		[Fact]
		public void Cache_location_and_settings_are_stored_for_the_user()
		{
			Assert.Equal((int)VerifyResult.Verified, Facade.VerifyUserAndPassword("alice", "alice-pw"));
			string cache = Path.Combine(_fixture.Folder, "cache");

			Program.Execute(_handler, CommandType.eSetCacheLocation, "CacheLocation", cache);
			Program.Execute(_handler, CommandType.eSetCacheSettings, "CacheOption", (int)CacheOption.StoreSmallLocal);

			Assert.Equal(cache, Setting("alice", "CacheLocation"));
			Assert.Equal(5120L, Convert.ToInt64(Setting("alice", "LocalLowerLimit")));
			Assert.Equal(0, Convert.ToInt32(Setting("alice", "StoreOption")));
		}

		[Fact]
		public void Did_finish_hands_the_briefcase_root_to_the_session_whose_settings_follow_the_host()
		{
			Assert.Equal((int)VerifyResult.Verified, Facade.VerifyUserAndPassword("alice", "alice-pw"));
			Program.Execute(_handler, CommandType.eGetClientIdent, "MachineName", "finish-mac");
			Program.Execute(_handler, CommandType.eSetCacheLocation, "CacheLocation", Path.Combine(_fixture.Folder, "finish-cache"));
			Facade.StartupDidFinish();
			Program.Execute(_handler, CommandType.eStartUserSession);
			try
			{
				Assert.Equal("0123456789abcdef0123456789abcdef", LanveVan.Startup.UserSession.MetadataHandler.RootId);

				// The native application changes a stored setting: the session reads it once its
				// cache of that setting, or of all settings, is dropped.
				var config = LanveVan.Startup.UserSession.Config;
				string before = config.SupportEmail;
				Facade.SettingSet(4, "alice", "SupportEmail", "help@one.example");
				Assert.Equal(before, config.SupportEmail);
				Facade.SettingsInvalidateCache(4, "alice", "SupportEmail");
				Assert.Equal("help@one.example", config.SupportEmail);
				Facade.SettingSet(4, "alice", "SupportEmail", "help@two.example");
				Facade.SettingsClearCache();
				Assert.Equal("help@two.example", config.SupportEmail);
			}
			finally
			{
				Program.Execute(_handler, CommandType.eStopUserSession);
			}
		}

		[Fact]
		public void Gardalia_encryption_mode_hands_over_keys_and_carries_long_frames()
		{
			// The RSA handshake and AES frames of port 50234, as the session's connections use them.
			var client = new Gardalia.SocketClient.SocketClient("127.0.0.1", 50234, new Gardalia.Mac.Factory.SystemTools(null));
			client.Encryption = new Encryption();
			var verify = new Gardalia.SocketClient.Syncronisation.VerifyObject("alice", "alice-pw", null, new Gardalia.Mac.Factory.MacFactory());
			client.Send(verify);
			Assert.True(verify.Verified);
			Assert.Equal(1001, verify.Account.Id);
			Assert.Equal("0123456789abcdef0123456789abcdef", verify.RootId);
			client.Close();

			var encryption = new Encryption();
			byte[] data = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray();
			byte[] iv = new byte[16];
			Assert.Equal(data, encryption.Decrypt(encryption.Encrypt(data, "passphrase-0123456", iv), "passphrase-0123456", iv));
		}

		[Fact]
		public void Log_in_of_a_user_without_documents_keeps_the_branding_logo_in_the_home_folder()
		{
			string home = Path.Combine(_fixture.Folder, Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(home);
			string before = Environment.GetEnvironmentVariable("HOME");
			Environment.SetEnvironmentVariable("HOME", home);
			try
			{
				short status, type;
				Assert.Equal((int)VerifyResult.Verified, Facade.StartupConnectWithUsernameAndPassword("alice", "alice-pw", out status, out type));
				Assert.True(System.IO.File.Exists(Path.Combine(home, "Library", "Application Support", "Gardalia", "logo-1.bmp")));
			}
			finally
			{
				Environment.SetEnvironmentVariable("HOME", before);
			}
		}
	}
}
