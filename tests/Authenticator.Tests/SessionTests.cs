using System.Linq;
using System.Xml;
using Xunit;

namespace Authenticator.Tests
{
	public class SessionTests
	{
		[Fact]
		public void LogOut_PageShowsSession_MessageOfTheDay_LoginScript_ThenLogOffClearsEverything()
		{
			using (var world = new TestWorld())
			{
				world.StartServer();
				world.LogInAlice();
				using (var run = world.Run())
				{
					string page = run.ShowPage("Logout");
					Assert.Contains("lblFullName: text \"Alice Example\"", page);
					Assert.Contains("lblDomain: text \"bellefen.test\"", page);
					Assert.Contains("lblUsername: text \"alice\"", page);
					Assert.Matches("lblLoginTime: text \"\\(\\d{4}-\\d\\d-\\d\\d\\) ", page);

					run.Send("click cmdMessageOfTheDay");
					run.ShowPage("MessageOfTheDay");
					run.Send("click cmdContinue");
					run.ShowPage("Logout");
					string logonScript = System.IO.Path.Combine(world.ScriptsPath, "belleFen.script.alice.logon.sh");
					var written = System.IO.File.GetLastWriteTimeUtc(logonScript);
					run.Send("click cmdLoginScript");
					Assert.True(TestWorld.Eventually(() => System.IO.File.GetLastWriteTimeUtc(logonScript) > written));
					run.ShowPage("Logout");
					Assert.True(run.ClickUntilExit("cmdLogOff"));
				}
				Assert.Empty(world.CredentialKeys());
				Assert.Contains("ActiveDirectory_Logout bellefen.test\\alice", world.Server.Commands);
			}
		}

		[Fact]
		public void GoToServer_OneServer_OpensItDirectly()
		{
			using (var world = new TestWorld())
			{
				var fileServer = world.ServerData.SelectSingleNode("//Server[@Hostname='fs1.bellefen.test']");
				fileServer.ParentNode.RemoveChild(fileServer);
				world.StartServer();
				world.LogInAlice();
				using (var run = world.Run())
				{
					run.ShowPage("Logout");
					run.Send("click cmdGoToServer");
					Assert.True(TestWorld.Eventually(() => world.Opened.Length > 0));
					run.ShowPage("Logout");
					Assert.True(run.Quit());
				}
				Assert.Equal("smb://dc1\n", world.Opened);
			}
		}

		[Fact]
		public void GoToServer_SeveralServers_PickFromTheTable()
		{
			using (var world = new TestWorld())
			{
				world.StartServer();
				world.LogInAlice();
				using (var run = world.Run())
				{
					run.ShowPage("Logout");
					run.Send("click cmdGoToServer");
					Assert.Contains("lstServers: table of 2 rows", run.ShowPage("GoToServer"));
					run.Send("click cmdGoToServer");
					run.WaitFor("You must select a server first!");
					run.Send("click OK");
					run.Send("select lstServers 1");
					Assert.True(TestWorld.Eventually(() => { run.Send("click cmdGoToServer"); System.Threading.Thread.Sleep(500); return world.Opened.Length > 0; }));
					run.ShowPage("Logout");
					Assert.True(run.Quit());
				}
				Assert.Equal("smb://fs1\n", world.Opened);
			}
		}

		[Fact]
		public void Options_CheckBoxIsSavedToItsSetting_ResetDefaultsRestoresIt()
		{
			using (var world = new TestWorld())
			{
				world.StartServer();
				using (var run = world.Run())
				{
					run.ShowPage("Login");
					run.Send("click cmdConfig");
					run.ShowUntil("chkFQDN_Enabled: button \"\" off");
					run.Send("click chkFQDN_Enabled");
					run.ShowUntil("chkFQDN_Enabled: button \"\" on");
					Assert.Contains("<Setting Name=\"FQDN.Enabled\" Type=\"bool\">True</Setting>", world.ReadSettings());
					run.Send("click cmdResetDefaults");
					run.ShowUntil("chkFQDN_Enabled: button \"\" off");
					Assert.DoesNotContain("FQDN.Enabled", world.ReadSettings());
					Assert.True(run.Quit());
				}
			}
		}

		[Fact]
		public void Start_WithLogoutArgument_LogsOut_AndSavedPasswordLogsInWithoutThePage()
		{
			using (var world = new TestWorld())
			{
				world.StartServer();
				world.LogInAlice(true);
				using (var run = world.Run("logout"))
				{
					Assert.True(run.Exits());
					Assert.DoesNotContain("view Logout", run.Output);
				}
				Assert.Empty(world.CredentialKeys());

				world.SetSetting("Application.IsStartup", "bool", "true");
				world.SetSetting("StartUp.NoPromptIfSaved", "bool", "true");
				using (var run = world.Run())
				{
					Assert.True(run.Exits());
					Assert.DoesNotContain("view Login", run.Output);
				}
				Assert.Contains("*", world.CredentialKeys());
			}
		}
	}
}
