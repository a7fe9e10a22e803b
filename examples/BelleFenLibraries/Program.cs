// The BelleFen libraries' short example: each job once, on input made here, against a Zander
// server run in this process on 127.0.0.1 with the library's own protocol handlers.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BelleFen.Application;
using BelleFen.Application.Zander;
using BelleFen.Copyright;
using BelleFen.Logging;
using BelleFen.ScriptConversion;
using BelleFen.SystemInformation.Networking;
using BelleFen.Util.Cryptography;
using BelleFen.Util.Dynamic;
using BelleFen.Util.Types;
using OperatingSystem = BelleFen.SystemInformation.OperatingSystem;

[assembly: ExternalCopyright(License.MIT, "K4os.Compression.LZ4", "2022", "Milosz Krajewski")]
[assembly: ExternalCopyright(License.BSD, "Snappier", "2024", "Snappier authors")]

static class Program
{
	static void Main(string[] args)
	{
		// "discovery": a responder answers the client's broadcast; run it only inside an isolated network namespace.
		if (args.Length > 0 && args[0] == "discovery")
		{
			using (var responder = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
			{
				responder.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
				responder.Bind(new IPEndPoint(IPAddress.Any, Discovery.c_discoveryPort));
				responder.ReceiveTimeout = 5000;
				new Thread(() =>
				{
					var buffer = new byte[8192];
					while (!System.Text.Encoding.Unicode.GetString(buffer, 0, responder.Receive(buffer)).StartsWith(Discovery.c_packetPrefix_Client)) { }
					Discovery.AnnounceServer();
				}) { IsBackground = true }.Start();
				Console.WriteLine("servers: " + string.Join(" ", Discovery.AutoDiscover()));
			}
			return;
		}
		// Bug reports go to a local port unless a URL is given.
		if (Environment.GetEnvironmentVariable("BELLEFEN_BUGREPORT_URL") == null)
			Environment.SetEnvironmentVariable("BELLEFEN_BUGREPORT_URL", "http://127.0.0.1:9/Submit");
		var folder = Directory.CreateTempSubdirectory("bellefen").FullName;

		Console.WriteLine("== 1. Logging");
		Console.WriteLine("targets: " + string.Join(", ", LogManager.Logs.Select(l => l.GetType().Name)));
		Log.WriteLine("Example started on {0}", Environment.MachineName);
		Log.WriteException(new InvalidOperationException("an example exception"));
		Log.WaitForQueue();
		Console.WriteLine("rolling files in " + BelleFen.Logging.Logs.RollingFiles.LogPath);

		Console.WriteLine("== 2. Script conversion");
		// Running the script calls smbclient on the share: the server is this machine.
		var batch = Path.Combine(folder, "logon.bat");
		File.WriteAllLines(batch, new[] { "@echo off", "REM office logon", "", "set SERVER=127.0.0.1", "net use H: \\\\%SERVER%\\home", "frobnicate /x", "echo logon done" });
		var script = new Script(Platforms.WinNT, batch);
		script.ToFile(Platforms.Unix, Path.Combine(folder, "logon.sh"));
		Console.WriteLine(File.ReadAllText(Path.Combine(folder, "logon.sh")));
		Console.WriteLine("ran: " + script.ExecuteScript());

		Console.WriteLine("== 3. System information");
		Console.WriteLine("{0} {1} ({2}), up {3}", OperatingSystem.FullName, OperatingSystem.Version, OperatingSystem.Architecture, OperatingSystem.Uptime);
		foreach (var nic in Configuration.Interfaces)
			Console.WriteLine("{0} {1} {2} {3}", nic.Name, nic.Type, nic.Status, string.Join(" ", nic.Addresses.Select(a => a.IPAddress)));

		Console.WriteLine("== 4. Dynamic class loading");
		foreach (var log in CecilClassLoader.LoadDynamicClasses<LogBase>(AppContext.BaseDirectory))
			Console.WriteLine("found " + log.GetType().FullName);

		Console.WriteLine("== 5. Zander protocol");
		var file = new byte[20000];
		new Random(1).NextBytes(file);
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		new Thread(() => Serve(listener, file)) { IsBackground = true }.Start();
		using (var connection = new Connection())
		{
			connection.Connect((IPEndPoint)listener.LocalEndpoint);
			connection.SelectProtocol();
			Console.WriteLine("protocol {0}, encrypted {1}", connection.ProtocolHandler.ProtocolVersion, connection.ProtocolHandler.IsEncrypted);
			using (var request = new Packet("Echo"))
			{
				var table = new DynamicTable(new[] { "Name", "Port" });
				table.NewRow("files", 445);
				request.Parameters["Table"] = table;
				request.Parameters["When"] = DateTime.Now;
				using (var reply = connection.Send(request))
					Console.WriteLine("echo: {0} row(s), {1}", ((DynamicTable)reply.Parameters["Table"]).Rows.Count(), reply.Parameters["When"]);
			}
			var local = Path.Combine(folder, "download.bin");
			connection.DownloadFile("download.bin", local, null, (name, received, total, state) => Console.WriteLine("downloaded {0} of {1} bytes", received, total));
			Console.WriteLine("same bytes: " + File.ReadAllBytes(local).SequenceEqual(file));
		}

		Console.WriteLine("== 6. Copyright");
		foreach (var license in LicenseManager.GetLicenses(typeof(Program).Assembly))
			Console.WriteLine("{0} ({1}) {2}", license.Name, license.License, license.Copyright);
	}

	/// <summary>One client: protocol 6, echo, and a file in 8 KB blocks.</summary>
	static void Serve(TcpListener listener, byte[] file)
	{
		using (var socket = listener.AcceptSocket())
		{
			ProtocolHandlerBase handler = ProtocolHandlerBase.GetDefaultProtocolHandler();
			var buffer = new byte[65536];
			int length = 0, before;
			while (true)
			{
				var received = socket.Receive(buffer, length, buffer.Length - length, SocketFlags.None);
				if (received == 0) return;
				for (length += received; length > 0; )
				{
					if (buffer[0] == 0 && length >= 9) { length -= 9; Array.Copy(buffer, 9, buffer, 0, length); continue; }
					before = length;
					var packet = buffer[0] == 0 ? null : handler.DecodePacket(socket, ref buffer, ref length);
					if (packet == null) { if (length == before) break; continue; }
					var reply = new Packet(packet.Identifier, true, packet.Command, packet.Parameters, null);
					switch (packet.Command)
					{
						case "ProtocolSupport":
							reply.Parameters["Version"] = 6;
							reply.Parameters["FrameworkID"] = "Microsoft";
							reply.Parameters["FrameworkVersion"] = Environment.Version.ToString();
							reply.Parameters["Compression"] = true;
							socket.Send(handler.EncodePacket(socket, reply));
							handler = ProtocolHandlerBase.GetProtocolHandler(6);
							handler.InitializeServer(socket);
							continue;
						case "FileTransfer_RequestFile":
							reply.Parameters["File_Size"] = (long)file.Length;
							reply.Parameters["Block_Size"] = 8192L;
							reply.Parameters["Block_Count"] = (file.Length + 8191L) / 8192;
							reply.Parameters["Block_Retries_Max"] = 3;
							reply.Parameters["Server_Time_Start"] = DateTime.UtcNow;
							reply.Parameters["File_Hash"] = Hash.Compute(file, HashType.MD5);
							reply.Parameters["File_Crc32"] = Crc32.Compute(file);
							break;
						case "FileTransfer_RequestBlock":
							var block = (long)packet.Parameters["Block"];
							var data = file.Skip((int)(block - 1) * 8192).Take(8192).ToArray();
							reply.Parameters["Block_Size"] = (long)data.Length;
							reply.Parameters["Block_Index"] = (block - 1) * 8192;
							reply.Parameters["Block_Hash"] = Hash.Compute(data, HashType.MD5);
							reply.Parameters["Block_Crc32"] = Crc32.Compute(data);
							reply.Parameters["Block_Compress"] = false;
							reply.Payload = data;
							break;
					}
					socket.Send(handler.EncodePacket(socket, reply));
				}
			}
		}
	}
}
