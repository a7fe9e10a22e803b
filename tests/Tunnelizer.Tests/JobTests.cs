using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tunnelizer.Tests
{
	// One test per job of the app, run from MainClass.Main against the Mobilizer service stand-in
	// (started here) and the OpenSSH server on 127.0.0.1:2222 started by .ci/setup/tunnelizer.sh.
	public class JobTests : IDisposable
	{
		private const string Email = "tester@example.com";
		private const string Password = "secret";
		private const string Key = Email + " #1";
		private readonly string settings = Path.GetTempFileName();
		private readonly string serviceUrl = "http://127.0.0.1:" + FreePort();
		private readonly int localPort = FreePort();
		private readonly HttpListener localSite = new HttpListener();
		private readonly MobilizerService.MobilizerService service;
		private readonly TunnelizerApp app;

		public JobTests()
		{
			WriteSettings(Request(1, localPort, 2222));
			service = new MobilizerService.MobilizerService(settings, serviceUrl);
			service.Start();
			localSite.Prefixes.Add("http://127.0.0.1:" + localPort + "/");
			localSite.Start();
			new Thread(ServeLocalSite) { IsBackground = true }.Start();
			app = new TunnelizerApp(serviceUrl);
		}

		public void Dispose()
		{
			app.Dispose();
			service.Dispose();
			localSite.Close();
			File.Delete(settings);
		}

		[Fact]
		public void StartShowsTheLogInState()
		{
			Assert.Equal("text \"Log in with your Mobilizer account\"", app.Read("StatusMessageLabel", "text \"Log in with your Mobilizer account\""));
			Assert.Equal("button \"Connect\" disabled", app.Read("ConnectButton", "button \"Connect\" disabled"));
			Assert.Equal("\"Mobilizer Local Testing\" (MainWindow)", app.Read("window", "\"Mobilizer Local Testing\" (MainWindow)"));
			Assert.Contains("Mobilizer web service: " + serviceUrl, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "log.txt")));
		}

		[Fact]
		public void TypingBothFieldsEnablesConnectAndClearingOneDisablesIt()
		{
			app.Send("type EmailAddressTextField " + Email);
			app.Send("type PasswordTextField " + Password);
			Assert.Equal("button \"Connect\"", app.Read("ConnectButton", "button \"Connect\""));
			app.Send("type EmailAddressTextField");
			Assert.Equal("button \"Connect\" disabled", app.Read("ConnectButton", "button \"Connect\" disabled"));
		}

		[Fact]
		public void ConnectLogsInAndAWrongPasswordIsRefused()
		{
			WriteSettings();
			LogIn("wrong");
			Assert.Equal("text \"Login failed - Incorrect email address or password\"", app.Read("StatusMessageLabel", "text \"Login failed - Incorrect email address or password\""));
			Assert.Equal("text \"" + Email + "\"", app.Read("EmailAddressTextField", "text \"" + Email + "\""));
			LogIn(Password);
			Assert.Equal("button \"Disconnect\"", app.Read("ConnectButton", "button \"Disconnect\""));
			Assert.Contains("Logged in as " + Email, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "log.txt")));
		}

		[Fact]
		public void EachTunnelRequestOpensAReverseTunnelThroughTheProxy()
		{
			LogIn(Password);
			var remotePort = RemotePort();
			Assert.Equal("127.0.0.1", (string)service.Fulfilments[Key]["remote_host"]);
			Assert.Equal("text \"Tunnel created to 127.0.0.1:" + localPort + "\"", app.Read("StatusMessageLabel", "text \"Tunnel created to 127.0.0.1:" + localPort + "\""));
			Assert.Equal("tunnelled", Fetch(remotePort));
		}

		[Fact]
		public void ARequestWithoutALocalPortIsTunnelledToPort80()
		{
			// The default port: the tests run as root, as .ci/run does.
			localSite.Prefixes.Add("http://127.0.0.1:80/");
			var request = Request(1, localPort, 2222);
			request.Remove("local_port_number");
			WriteSettings(request);
			LogIn(Password);
			Assert.Equal("tunnelled", Fetch(RemotePort()));
		}

		[Fact]
		public void ADroppedRequestClosesItsTunnelAndAFailingProxyIsShown()
		{
			LogIn(Password);
			var remotePort = RemotePort();
			WriteSettings(Request(2, FreePort(), FreePort()));
			var status = app.Read("StatusMessageLabel", "text \"There was a problem fulfilling the tunnel request - Connection refused\"");
			Assert.StartsWith("text \"There was a problem fulfilling the tunnel request - ", status);
			Assert.Null(Fetch(remotePort, "tunnelled"));
		}

		[Fact]
		public void ATunnelStaysOpenWhileTheRequestsCannotBeRead()
		{
			LogIn(Password);
			var remotePort = RemotePort();
			File.WriteAllText(settings, "{");
			var status = app.Read("StatusMessageLabel", "text \"There was a problem retrieving tunnel requests - Error reading JObject from JsonReader. Path '', line 1, position 1.\"");
			Assert.StartsWith("text \"There was a problem retrieving tunnel requests - ", status);
			Thread.Sleep(1000);
			Assert.Equal("tunnelled", Fetch(remotePort));
		}

		[Fact]
		public void DisconnectClosesEveryTunnelAndConnectServesTheRequestsAgain()
		{
			LogIn(Password);
			var remotePort = RemotePort();
			JObject fulfilment;
			service.Fulfilments.TryRemove(Key, out fulfilment);
			app.Send("click ConnectButton");
			Assert.Equal("text \"Log in with your Mobilizer account\"", app.Read("StatusMessageLabel", "text \"Log in with your Mobilizer account\""));
			Assert.Equal("text \"" + Email + "\"", app.Read("EmailAddressTextField", "text \"" + Email + "\""));
			Assert.Null(Fetch(remotePort, "tunnelled"));
			app.Send("click ConnectButton");
			Assert.Equal("tunnelled", Fetch(RemotePort()));
		}

		[Fact]
		public void DisconnectingWhileATunnelIsMadeLeavesItClosed()
		{
			WriteSettings(Request(1, localPort, SlowProxy()));
			LogIn(Password);
			app.Read("StatusMessageLabel", "text \"Establishing a tunnel to 127.0.0.1:" + localPort + "...\"");
			app.Send("click ConnectButton");
			Assert.Null(Fetch(RemotePort(), "tunnelled"));
		}

		[Fact]
		public void QuitEndsTheProgram()
		{
			Assert.Equal("button \"Connect\" disabled", app.Read("ConnectButton", "button \"Connect\" disabled"));
			app.Send("quit");
			Assert.True(app.Process.WaitForExit(10000));
			Assert.Equal(0, app.Process.ExitCode);
		}

		private void LogIn(string password)
		{
			app.Send("type EmailAddressTextField " + Email);
			app.Send("type PasswordTextField " + password);
			app.Send("click ConnectButton");
		}

		// The remote port the app reported to the service for request 1.
		private int RemotePort()
		{
			JObject fulfilment;
			for (var end = DateTime.Now.AddSeconds(20); !service.Fulfilments.TryGetValue(Key, out fulfilment); Thread.Sleep(100))
				Assert.True(DateTime.Now < end, "no tunnel request was fulfilled");
			return (int)fulfilment["remote_port_number"];
		}

		// Reads the page behind the port, retrying for a while as long as it answers 'unwanted'.
		private static string Fetch(int port, string unwanted = null)
		{
			using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
				for (var end = DateTime.Now.AddSeconds(15); ; Thread.Sleep(200))
				{
					string page;
					try
					{
						page = client.GetStringAsync("http://127.0.0.1:" + port + "/").Result;
					}
					catch (AggregateException)
					{
						page = null;
					}
					if (page != unwanted || DateTime.Now > end)
						return page;
				}
		}

		private void ServeLocalSite()
		{
			try
			{
				while (true)
				{
					var context = localSite.GetContext();
					var page = Encoding.UTF8.GetBytes("tunnelled");
					context.Response.OutputStream.Write(page, 0, page.Length);
					context.Response.Close();
				}
			}
			catch (Exception)
			{
			}
		}

		private static JObject Request(int id, int localPort, int proxyPort)
		{
			var proxy = new JObject { { "Host", "127.0.0.1" }, { "PortNumber", proxyPort }, { "Username", "tunneltest" }, { "Password", "tunnelpass" } };
			return new JObject { { "id", id }, { "local_host", "127.0.0.1" }, { "local_port_number", localPort }, { "ProxyServer", proxy } };
		}

		private void WriteSettings(params JObject[] requests)
		{
			var account = new JObject { { "email", Email }, { "password", Password }, { "tunnel_requests", new JArray(requests) } };
			File.WriteAllText(settings, new JObject { { "accounts", new JArray(account) } }.ToString());
		}

		// A proxy port that passes each connection on to the SSH server after two seconds.
		private static int SlowProxy()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			new Thread(() =>
			{
				while (true)
				{
					var client = listener.AcceptTcpClient();
					Thread.Sleep(2000);
					var server = new TcpClient("127.0.0.1", 2222);
					client.GetStream().CopyToAsync(server.GetStream());
					server.GetStream().CopyToAsync(client.GetStream());
				}
			}) { IsBackground = true }.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
