using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BelleFen.Application;
using BelleFen.Application.Zander;
using BelleFen.Util.Compression;
using BelleFen.Util.Cryptography;
using BelleFen.Util.Types;
using Xunit;

namespace BelleFen.Tests
{
	public class ZanderTests
	{
		static Packet Echo(Packet request)
		{
			return new Packet(request.Identifier, true, request.Command, request.Parameters, request.Payload);
		}

		static Connection Open(ZanderTestServer server)
		{
			var connection = new Connection();
			Assert.True(connection.Connect(server.EndPoint));
			Assert.True(connection.SelectProtocol());
			return connection;
		}

		static DynamicTable Table()
		{
			var table = new DynamicTable(new[] { "Name", "Port" });
			table.AddColumn("Enabled", true);
			table.NewRow("alpha", 445);
			var row = table.NewRow("beta");
			row["Port"].Add(139);
			row["Port"].Add(445L);
			return table;
		}

		static void AssertTable(DynamicTable table)
		{
			Assert.Equal(new[] { "Name", "Port", "Enabled" }, table.Columns.Select(c => c.Name));
			Assert.Equal(true, table.Columns.Last().DefaultValue);
			var rows = table.Rows.ToList();
			Assert.Equal("alpha", rows[0]["Name"].CastValue<string>());
			Assert.True(rows[0].IsCellDefault("Enabled"));
			Assert.True(rows[0]["Enabled"].CastValue<bool>());
			Assert.Equal(new object[] { 139, 445L }, rows[1]["Port"].ToArray());
		}

		[Fact]
		public void Protocol4RoundTripsEveryParameterType()
		{
			using (var server = new ZanderTestServer(4, Echo))
			using (var connection = Open(server))
			using (var request = new Packet("Echo"))
			{
				var values = new Dictionary<string, object>
				{
					{ "string", "text <&>" }, { "int16", (short)-3 }, { "uint16", (ushort)3 }, { "int32", -70000 },
					{ "uint32", 70000U }, { "int64", -5000000000L }, { "uint64", 5000000000UL }, { "double", 2.5 },
					{ "bool", true }, { "datetime", new DateTime(2024, 3, 5, 6, 7, 8, DateTimeKind.Utc) },
					{ "ipaddress", IPAddress.Parse("10.1.2.3") }, { "physicaladdress", PhysicalAddress.Parse("00-11-22-33-44-55") },
					{ "timespan", TimeSpan.FromMinutes(90) }, { "version", new Version(1, 2, 3) }, { "null", null },
				};
				foreach (var value in values) { request.Parameters[value.Key] = value.Value; }
				request.Parameters["table"] = Table();
				request.Payload = new byte[] { 1, 2, 3 };

				using (var reply = connection.Send(request))
				{
					Assert.Equal(4, connection.ProtocolHandler.ProtocolVersion);
					Assert.Equal(request.Identifier, reply.Identifier);
					foreach (var value in values)
					{
						Assert.Equal(value.Value, reply.Parameters[value.Key]);
					}
					Assert.Equal(((DateTime)values["datetime"]).ToLocalTime(), ((DateTime)reply.Parameters["datetime"]).ToLocalTime());
					AssertTable((DynamicTable)reply.Parameters["table"]);
					Assert.Equal(new byte[] { 1, 2, 3 }, reply.Payload);
				}
			}
		}

		[Fact]
		public void Protocol4KeepsAccentedLettersInAString()
		{
			using (var server = new ZanderTestServer(4, Echo))
			using (var connection = Open(server))
			using (var request = new Packet("Echo"))
			{
				request.Parameters["name"] = "Zoë Müller";
				using (var reply = connection.Send(request))
				{
					Assert.Equal("Zoë Müller", reply.Parameters["name"]);
				}
			}
		}

		[Fact]
		public void Protocol6NegotiatesCompressionAndKeysThenRoundTrips()
		{
			using (var server = new ZanderTestServer(6, Echo))
			using (var connection = Open(server))
			using (var request = new Packet("Echo"))
			{
				Assert.Equal(6, connection.ProtocolHandler.ProtocolVersion);
				Assert.True(connection.ProtocolHandler.IsEncrypted);
				request.Parameters["text"] = new string('z', 5000);
				request.Parameters["address"] = PhysicalAddress.Parse("00-11-22-33-44-55");
				request.Parameters["version"] = new Version(6, 0);
				request.Parameters["table"] = Table();
				request.Payload = Encoding.ASCII.GetBytes("payload");

				using (var reply = connection.Send(request))
				{
					Assert.Equal("LZ4", server.Compression);
					Assert.Equal(new string('z', 5000), reply.Parameters["text"]);
					Assert.Equal(PhysicalAddress.Parse("00-11-22-33-44-55"), reply.Parameters["address"]);
					Assert.Equal(new Version(6, 0), reply.Parameters["version"]);
					AssertTable((DynamicTable)reply.Parameters["table"]);
					Assert.Equal("payload", Encoding.ASCII.GetString(reply.Payload));
				}
			}
		}

		/// <summary>Serves one file in blocks; corrupt changes the checksum sent with block 2.</summary>
		static Func<Packet, Packet> FileServer(byte[] file, int blockSize, bool corrupt)
		{
			return request =>
			{
				var reply = new Packet(request.Identifier, true, request.Command, null, null);
				switch (request.Command)
				{
					case "FileTransfer_RequestFile":
						reply.Parameters["File_Size"] = (long)file.Length;
						reply.Parameters["Block_Size"] = (long)blockSize;
						reply.Parameters["Block_Count"] = (long)((file.Length + blockSize - 1) / blockSize);
						reply.Parameters["Block_Retries_Max"] = 3;
						reply.Parameters["Server_Time_Start"] = DateTime.UtcNow;
						reply.Parameters["File_Hash"] = Hash.Compute(file, HashType.MD5);
						reply.Parameters["File_Crc32"] = Crc32.Compute(file);
						break;
					case "FileTransfer_RequestBlock":
						var block = (long)request.Parameters["Block"];
						var index = (block - 1) * blockSize;
						var data = file.Skip((int)index).Take(blockSize).ToArray();
						reply.Parameters["Block"] = block;
						reply.Parameters["Block_Size"] = (long)data.Length;
						reply.Parameters["Block_Index"] = index;
						reply.Parameters["Block_Hash"] = Hash.Compute(data, HashType.MD5);
						reply.Parameters["Block_Crc32"] = Crc32.Compute(data) + (corrupt && block == 2 ? 1U : 0U);
						reply.Payload = data;
						break;
				}
				return reply;
			};
		}

		[Fact]
		public void DownloadFileFetchesBlocksAndChecksThem()
		{
			var file = new byte[10000];
			new Random(7).NextBytes(file);
			var local = Path.Combine(Directory.CreateTempSubdirectory().FullName, "update.bin");
			using (var server = new ZanderTestServer(4, FileServer(file, 4096, false)))
			using (var connection = Open(server))
			{
				long completed = 0;
				Assert.True(connection.DownloadFile("update.bin", local, null, (name, received, total, state) => completed = received));
				Assert.Equal(file, File.ReadAllBytes(local));
				Assert.Equal(file.Length, completed);
			}
		}

		[Fact]
		public void DownloadFileRejectsABlockWithABadChecksum()
		{
			var file = new byte[10000];
			new Random(8).NextBytes(file);
			var local = Path.Combine(Directory.CreateTempSubdirectory().FullName, "update.bin");
			using (var server = new ZanderTestServer(4, FileServer(file, 4096, true)))
			using (var connection = Open(server))
			{
				var error = Assert.Throws<Exception>(() => connection.DownloadFile("update.bin", local, null, null));
				Assert.Equal("Not enough blocks were received.", error.Message);
				Assert.False(File.Exists(local));
			}
		}

		[Fact]
		public void Protocol4SendsAServerExceptionAsAFailure()
		{
			var handler = ProtocolHandlerBase.GetDefaultProtocolHandler();
			var frame = handler.EncodeException(null, new RemoteException(5, "Echo", new InvalidOperationException("no such share")));
			var length = frame.Length;
			using (var reply = handler.DecodePacket(null, ref frame, ref length))
			{
				Assert.False(reply.Success);
				Assert.Equal("no such share", reply.Parameters["message"]);
			}
		}

		[Theory]
		[InlineData(10000)]
		[InlineData(577)] // a 600-byte .gz file: one block, a whole GZip stream as the payload
		public void DownloadFileKeepsAGZipFileAsItIs(int size)
		{
			var data = new byte[size];
			new Random(9).NextBytes(data);
			var file = GZip.Compress(data, 0, data.Length);
			var local = Path.Combine(Directory.CreateTempSubdirectory().FullName, "update.gz");
			using (var server = new ZanderTestServer(4, FileServer(file, 4096, false)))
			using (var connection = Open(server))
			{
				Assert.True(connection.DownloadFile("update.gz", local, null, null));
				Assert.Equal(file, File.ReadAllBytes(local));
			}
		}

		[Fact]
		public void UnknownProtocolVersionsAndBadPacketsAreRefused()
		{
			// A server offering a version the client lacks leaves it on protocol 4.
			using (var server = new ZanderTestServer(99, Echo))
			using (var connection = Open(server))
			using (var reply = connection.Send("Ping"))
			{
				Assert.Equal(4, connection.ProtocolHandler.ProtocolVersion);
				Assert.Equal("Ping", reply.Command);
			}
			Assert.Throws<ArgumentException>(() => ProtocolHandlerBase.GetProtocolHandler(99));

			var handler = ProtocolHandlerBase.GetDefaultProtocolHandler();
			var frame = handler.EncodePacket(null, new Packet("Ping"));
			var wrongVersion = (byte[])frame.Clone();
			wrongVersion[0] = 7;
			var length = wrongVersion.Length;
			Assert.Equal("Incorrect protocol version!", Assert.Throws<ArgumentException>(() => handler.DecodePacket(null, ref wrongVersion, ref length)).Message);

			var badLength = (byte[])frame.Clone();
			BitConverter.GetBytes(-1).CopyTo(badLength, 8);
			length = badLength.Length;
			Assert.Equal("Invalid packet lengths!", Assert.Throws<ArgumentException>(() => handler.DecodePacket(null, ref badLength, ref length)).Message);

			var partial = (byte[])frame.Clone();
			length = partial.Length - 1;
			Assert.Null(handler.DecodePacket(null, ref partial, ref length));
		}

		[Fact]
		public void DiscoveryFindsAServerThatAnswersTheBroadcast()
		{
			// Discovery broadcasts on every interface, so the example runs it in a new network namespace holding only lo and
			// a veth pair: nothing leaves it.
			var start = new ProcessStartInfo("unshare", new[] { "-n", "sh", "-c",
				"ip link set lo up && ip link add zd0 type veth peer name zd1 && ip addr add 192.0.2.1/24 dev zd0 && ip link set zd1 up && ip link set zd0 up && exec dotnet \"$0\" discovery",
				Path.Combine(AppContext.BaseDirectory, "BelleFenLibraries.dll") }) { RedirectStandardOutput = true };
			using (var child = Process.Start(start))
			{
				var output = child.StandardOutput.ReadToEnd();
				child.WaitForExit();
				Assert.Equal("servers: 192.0.2.1", output.Trim());
			}
		}
	}
}
