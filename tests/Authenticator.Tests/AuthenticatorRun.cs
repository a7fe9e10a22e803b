using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Xunit;
using ZanderServer;

namespace Authenticator.Tests
{
	/// <summary>
	/// One test's world: its own configuration folder (settings and credential store), a Zander
	/// server stand-in on a free 127.0.0.1 port with its own copy of the server data, and a PATH
	/// whose xdg-open records the URLs it is asked to open.
	/// </summary>
	sealed class TestWorld : IDisposable
	{
		public readonly string Root = Path.Combine(Path.GetTempPath(), "authenticator-tests", Guid.NewGuid().ToString("N"));
		public readonly XmlDocument ServerData = new XmlDocument();
		public ZanderStandIn Server;
		public int Port;

		public TestWorld()
		{
			Directory.CreateDirectory(Path.Combine(Root, "bin"));
			ServerData.Load(Path.Combine(AppContext.BaseDirectory, "ZanderServer.xml"));
			File.WriteAllText(OpenerPath, "#!/bin/sh\necho \"$@\" >> \"$(dirname \"$0\")/opened.txt\"\n");
			File.SetUnixFileMode(OpenerPath, (UnixFileMode)0x1ED);
			using (var probe = new TcpListener(IPAddress.Loopback, 0))
			{
				probe.Start();
				Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			}
		}

		string OpenerPath => Path.Combine(Root, "bin", "xdg-open");
		public string Opened => File.Exists(Path.Combine(Root, "bin", "opened.txt")) ? File.ReadAllText(Path.Combine(Root, "bin", "opened.txt")) : string.Empty;
		public string SettingsPath => Path.Combine(Root, "config", "BelleFen", "BelleFen.Authenticator.MonoMac", "Settings.xml");
		public string ScriptsPath => Path.Combine(Root, "config", "BelleFen", "BelleFen.Authenticator.MonoMac", "Scripts");
		public string CredentialsPath => Path.Combine(Root, "config", "BelleFen", "Credentials.xml");

		/// <summary>
		/// Waits until check holds (polled), at most 30 seconds.
		/// </summary>
		public static bool Eventually(Func<bool> check)
		{
			var deadline = DateTime.UtcNow.AddSeconds(30);
			while (!check())
			{
				if (DateTime.UtcNow > deadline)
				{
					return false;
				}
				Thread.Sleep(200);
			}
			return true;
		}

		public XmlElement User(string name) => (XmlElement)ServerData.SelectSingleNode("//User[@Username='" + name + "']");

		/// <summary>
		/// The keys of the stored credentials ("*" is the session).
		/// </summary>
		public List<string> CredentialKeys()
		{
			if (!File.Exists(CredentialsPath))
			{
				return new List<string>();
			}
			var document = new XmlDocument();
			document.Load(CredentialsPath);
			return document.SelectNodes("//Credential").Cast<XmlElement>().Select(e => e.GetAttribute("Key")).ToList();
		}

		public void StartServer()
		{
			string path = Path.Combine(Root, "ZanderServer.xml");
			ServerData.Save(path);
			Server = new ZanderStandIn(path, IPAddress.Loopback, Port, 0);
			Server.Start();
		}

		public void StopServer()
		{
			Server.Dispose();
			Server = null;
		}

		/// <summary>
		/// Sets a value in the program's own settings file before it starts.
		/// </summary>
		public void SetSetting(string name, string type, string value)
		{
			var document = new XmlDocument();
			if (File.Exists(SettingsPath))
			{
				document.Load(SettingsPath);
			}
			else
			{
				Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
				document.AppendChild(document.CreateElement("Settings"));
			}
			var element = (XmlElement)document.SelectSingleNode("//Setting[@Name='" + name + "']") ?? (XmlElement)document.DocumentElement.AppendChild(document.CreateElement("Setting"));
			element.SetAttribute("Name", name);
			element.SetAttribute("Type", type);
			element.InnerText = value;
			document.Save(SettingsPath);
		}

		public string ReadSettings() => File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : string.Empty;

		public AuthenticatorRun Run(params string[] args) => new AuthenticatorRun(this, args);

		/// <summary>
		/// Logs alice in through the Login page; the program ends after the message of the day.
		/// </summary>
		public void LogInAlice(bool savePassword = false)
		{
			using (var run = Run())
			{
				run.ShowPage("Login");
				if (savePassword)
				{
					run.Send("click chkSavePassword");
				}
				run.LogIn("alice", "Secret1!");
				Assert.Contains("Welcome to the BelleFen test network", run.ShowPage("MessageOfTheDay"));
				run.Send("click cmdContinue");
				Assert.True(run.Exits());
			}
			Assert.Contains("*", CredentialKeys());
		}

		public void Dispose()
		{
			if (Server != null)
			{
				Server.Dispose();
			}
			try { Directory.Delete(Root, true); } catch (IOException) { }
		}
	}

	/// <summary>
	/// The Authenticator started from its Main as a process, worked through the MonoMac stand-in's
	/// typed commands on its standard input.
	/// </summary>
	sealed class AuthenticatorRun : IDisposable
	{
		readonly Process m_process;
		readonly List<string> m_lines = new List<string>();
		int m_cursor;
		readonly TestWorld m_world;

		public AuthenticatorRun(TestWorld world, string[] args)
		{
			m_world = world;
			var startInfo = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BelleFen.Authenticator.MonoMac.dll"));
			foreach (var arg in args)
			{
				startInfo.ArgumentList.Add(arg);
			}
			startInfo.Environment["XDG_CONFIG_HOME"] = Path.Combine(world.Root, "config");
			startInfo.Environment["BELLEFEN_ZANDER_SERVER"] = "127.0.0.1:" + world.Port;
			startInfo.Environment["BELLEFEN_BUGREPORT_URL"] = "http://127.0.0.1:9/Submit";
			startInfo.Environment["PATH"] = Path.Combine(world.Root, "bin") + ":/usr/local/bin:/usr/bin:/bin:/usr/sbin:/sbin";
			m_process = Process.Start(startInfo);
			m_process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_lines) { m_lines.Add(e.Data); Monitor.PulseAll(m_lines); } };
			m_process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (m_lines) { m_lines.Add("stderr: " + e.Data); } };
			m_process.BeginOutputReadLine();
			m_process.BeginErrorReadLine();
		}

		/// <summary>
		/// Fills the Login page and clicks Log In.
		/// </summary>
		public void LogIn(string username, string password)
		{
			ShowPage("Login");
			Send("type txtUsername " + username);
			Send("type txtPassword " + password);
			Send("click cmdLogin");
		}

		public string Output
		{
			get { lock (m_lines) { return string.Join("\n", m_lines); } }
		}

		public void Send(string command)
		{
			m_process.StandardInput.WriteLine(command);
			m_process.StandardInput.Flush();
		}

		/// <summary>
		/// Waits for an output line (after the last one matched) that contains text.
		/// </summary>
		public string WaitFor(string text, int seconds = 30)
		{
			var deadline = DateTime.UtcNow.AddSeconds(seconds);
			lock (m_lines)
			{
				while (true)
				{
					for (int i = m_cursor; i < m_lines.Count; i++)
					{
						if (m_lines[i].Contains(text))
						{
							m_cursor = i + 1;
							return m_lines[i];
						}
					}
					var left = deadline - DateTime.UtcNow;
					if (left <= TimeSpan.Zero)
					{
						throw new TimeoutException("no line with '" + text + "' in:\n" + string.Join("\n", m_lines));
					}
					Monitor.Wait(m_lines, left);
				}
			}
		}

		/// <summary>
		/// Asks "show" until the main window shows the page (view) named, then returns the listing
		/// of that page's outlets.
		/// </summary>
		public string ShowPage(string view, int seconds = 30)
		{
			var deadline = DateTime.UtcNow.AddSeconds(seconds);
			while (true)
			{
				int start;
				lock (m_lines) { start = m_lines.Count; }
				Send("show");
				Thread.Sleep(400);
				lock (m_lines)
				{
					var lines = m_lines.Skip(start).ToList();
					int index = lines.FindIndex(l => l == "view " + view);
					if (index >= 0)
					{
						m_cursor = start + index + 1;
						return string.Join("\n", lines.Skip(index).TakeWhile((l, i) => i == 0 || l.StartsWith("  ")));
					}
				}
				if (DateTime.UtcNow > deadline)
				{
					throw new TimeoutException("page " + view + " not shown:\n" + Output + "\nserver: " + string.Join(",", m_world.Server == null ? new System.Collections.Generic.List<string>() : m_world.Server.Commands));
				}
			}
		}

		/// <summary>
		/// Asks "show" until a line contains text.
		/// </summary>
		public string ShowUntil(string text, int seconds = 30)
		{
			var deadline = DateTime.UtcNow.AddSeconds(seconds);
			while (true)
			{
				Send("show");
				try
				{
					return WaitFor(text, 1);
				}
				catch (TimeoutException)
				{
					if (DateTime.UtcNow > deadline)
					{
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Clicks the outlet until the program ends (a click that comes before the page waits again
		/// is dropped by the page).
		/// </summary>
		public bool ClickUntilExit(string outlet, int seconds = 30)
		{
			var deadline = DateTime.UtcNow.AddSeconds(seconds);
			while (DateTime.UtcNow < deadline)
			{
				Send("click " + outlet);
				if (Exits(2))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Waits for the program to end by itself; true when it ended with exit code 0.
		/// </summary>
		public bool Exits(int seconds = 30)
		{
			return m_process.WaitForExit(seconds * 1000) && m_process.ExitCode == 0;
		}

		public bool Quit()
		{
			if (!m_process.HasExited)
			{
				Send("quit");
			}
			return Exits(20);
		}

		public void Dispose()
		{
			if (!m_process.HasExited)
			{
				m_process.Kill(true);
			}
			m_process.Dispose();
		}
	}
}
