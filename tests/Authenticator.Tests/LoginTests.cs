using System.IO;
using System.Linq;
using Xunit;

namespace Authenticator.Tests
{
	public class LoginTests
	{
		[Fact]
		public void Start_OpensMainWindow_ConnectsAndHandshakes()
		{
			using (var world = new TestWorld())
			{
				world.StartServer();
				using (var run = world.Run())
				{
					string page = run.ShowPage("Login");
					Assert.Contains("lstDomain: combo \"bellefen.test\" of [bellefen.test]", page);
					Assert.Contains("cmdWebsite: toolbar item \"Website\"", run.Output);
					Assert.Contains("(MainWindow)", run.Output);
					run.Send("click cmdWebsite");
					Assert.True(TestWorld.Eventually(() => world.Opened.Length > 0));
					Assert.True(run.Quit());
				}
				Assert.Equal("https://www.example.org/\n", world.Opened);
				Assert.Equal(new[] { "ProtocolSupport", "Handshake", "Registration_Check", "GetSetting", "ActiveDirectory_Domains", "ActiveDirectory_Servers" },
					world.Server.Commands.Take(6));
			}
		}

		[Fact]
		public void LogIn_StoresSessionAndResourceCredentials_RunsLogonScript_ShowsMessageOfTheDay()
		{
			using (var world = new TestWorld())
			{
				world.StartServer();
				world.LogInAlice();
				// The session, the domain's servers that answer and the CUPS printer on one of them.
				Assert.Equal(new[] { "*", "OfficeLaser", "dc1", "fs1" }, world.CredentialKeys().OrderBy(k => k, System.StringComparer.Ordinal));
				string logon = File.ReadAllText(Path.Combine(world.ScriptsPath, "belleFen.script.alice.logon.sh"));
				Assert.Contains("net_use()", logon);
				Assert.Contains("net_use \"home on fs1\" \"//alice:Secret1!@fs1/home\" False", logon);
				Assert.Contains("ActiveDirectory_Login bellefen.test\\alice", world.Server.Commands);
			}
		}

		[Fact]
		public void LogIn_RefusedAccounts_ShowTheirMessage_AndStayLoggedOut()
		{
			using (var world = new TestWorld())
			{
				world.StartServer();
				using (var run = world.Run())
				{
					run.LogIn("alice", "wrong");
					run.WaitFor("Invalid Username and/or Password");
					run.Send("click OK");
					run.LogIn("bob", "Secret2!");
					run.WaitFor("Your account is locked");
					run.Send("click OK");
					run.LogIn("carol", "Secret3!");
					run.WaitFor("Your account is disabled");
					run.Send("click OK");
					run.ShowPage("Login");
					Assert.True(run.Quit());
				}
				Assert.Empty(world.CredentialKeys());
			}
		}

		[Fact]
		public void LogIn_ExpiredPassword_LeadsToChangePassword_PolicyRefusal_ThenNewPasswordWorks()
		{
			using (var world = new TestWorld())
			{
				world.StartServer();
				using (var run = world.Run())
				{
					run.LogIn("dave", "Secret4!");
					run.WaitFor("You must change your password because it has expired.");
					run.Send("click OK");
					Assert.Contains("txtPassword_Current: secure text", run.ShowPage("ChangePassword"));
					run.Send("type txtPassword_New short");
					run.Send("type txtPassword_Confirm short");
					run.Send("click cmdChangePassword");
					run.WaitFor("The new password must be at least 8 characters long.");
					run.Send("click OK");
					run.ShowPage("ChangePassword");
					run.Send("type txtPassword_New NewSecret9!");
					run.Send("type txtPassword_Confirm NewSecret9!");
					run.Send("click cmdChangePassword");
					run.WaitFor("Your password has been changed.");
					run.Send("click OK");
					run.LogIn("dave", "NewSecret9!");
					run.ShowPage("MessageOfTheDay");
					run.Send("click cmdContinue");
					Assert.True(run.Exits());
				}
				Assert.Contains("*", world.CredentialKeys());
			}
		}
	}
}
