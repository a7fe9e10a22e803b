using System;
using System.Globalization;
using System.Xml;
using Xunit;

namespace Authenticator.Tests
{
	/// <summary>
	/// The framework's start flow (006 ApplicationBase with the 007 pages) as the Authenticator runs it.
	/// </summary>
	public class FrameworkTests
	{
		[Fact]
		public void NoConnection_InGraceContinues_PastGraceWithRequiredConnectionExits()
		{
			using (var world = new TestWorld())
			{
				world.StartServer();
				world.LogInAlice();
				world.StopServer();

				// Within the grace period: Continue goes on; without its server the session is logged off.
				using (var run = world.Run())
				{
					Assert.Contains("cmdContinue: button \"Continue\"", run.ShowPage("NoConnection"));
					run.Send("click cmdContinue");
					Assert.True(run.Exits());
				}
				Assert.Empty(world.CredentialKeys());

				// Past it, the required connection turns the button into Exit and the program ends there.
				world.SetSetting("Connection.LastConnected", "datetime", DateTime.UtcNow.AddDays(-30).ToString("o", CultureInfo.InvariantCulture));
				using (var run = world.Run())
				{
					Assert.Contains("cmdContinue: button \"Exit\"", run.ShowPage("NoConnection"));
					run.Send("click cmdContinue");
					Assert.True(run.Exits());
					Assert.DoesNotContain("view Login", run.Output);
				}
			}
		}

		[Fact]
		public void NoConnection_InGraceContinues_NobodyLoggedInExitsQuietly()
		{
			using (var world = new TestWorld())
			{
				world.SetSetting("Connection.LastConnected", "datetime", DateTime.UtcNow.AddDays(-1).ToString("o", CultureInfo.InvariantCulture));
				using (var run = world.Run())
				{
					run.ShowPage("NoConnection");
					run.Send("click cmdContinue");
					Assert.True(run.Exits());
				}
			}
		}

		[Fact]
		public void Registration_PagesRefuseEmptyEntries_ServerRefusesKeys_CancelStopsTheProgram()
		{
			using (var world = new TestWorld())
			{
				((XmlElement)world.ServerData.SelectSingleNode("//Registration")).SetAttribute("Required", "true");
				world.StartServer();
				using (var run = world.Run())
				{
					run.ShowUntil("Try BelleFen.Authenticator.MonoMac for 30 days.");
					run.Send("click cmdStandard");
					Assert.Contains("txtKey_Installation: text \"", run.ShowPage("RegistrationStandard"));
					run.Send("click cmdRegister");
					run.WaitFor("You must enter a valid Registration Key.");
					run.Send("click OK");
					run.Send("type txtKey_Registration AAAA-BBBB");
					run.Send("click cmdRegister");
					run.WaitFor("The registration was refused by the server.");
					run.Send("click OK");

					run.ShowPage("RegistrationSelect");
					run.Send("click cmdUniqueSiteCode");
					run.ShowPage("RegistrationUniqueSiteCode");
					run.Send("click cmdRegister");
					run.WaitFor("You must enter a valid Registration Key.");
					run.Send("click OK");
					run.Send("type txtUniqueSiteCode SITE-1");
					run.Send("click cmdRegister");
					run.WaitFor("The registration was refused by the server.");
					run.Send("click OK");

					run.ShowPage("RegistrationSelect");
					run.Send("click cmdTrial");
					run.WaitFor("The registration was refused by the server.");
					run.Send("click OK");

					run.ShowPage("RegistrationSelect");
					run.Send("click cmdCancel");
					Assert.True(run.Exits());
					Assert.DoesNotContain("view Login", run.Output);
				}
				Assert.DoesNotContain("ActiveDirectory_Domains", world.Server.Commands);
			}
		}

		[Fact]
		public void Exception_ShowsTheExceptionWindowWithItsDetail_CloseGoesOn()
		{
			using (var world = new TestWorld())
			{
				world.User("alice").SetAttribute("LogonScript", "\\\\dc1.bellefen.test\\NETLOGON\\missing.bat");
				world.StartServer();
				world.SetSetting("NetLogon.RaiseExceptions", "bool", "true");
				using (var run = world.Run())
				{
					run.LogIn("alice", "Secret1!");
					run.ShowUntil("Failed to execute NetLogon Script: Logon Script");
					run.Send("click cmdClose");
					run.ShowPage("Login");
					Assert.True(run.Quit());
				}
				Assert.Empty(world.CredentialKeys());
			}
		}
	}
}
