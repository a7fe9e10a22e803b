using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BelleFen.Application.Zander;

namespace BelleFen.Tests
{
	/// <summary>
	/// A one-client Zander server on 127.0.0.1 built on the library's own handlers: it answers
	/// ProtocolSupport with the given version and every other packet with the reply function.
	/// </summary>
	sealed class ZanderTestServer : IDisposable
	{
		readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
		readonly int m_version;
		readonly Func<Packet, Packet> m_reply;
		readonly Thread m_thread;

		public ZanderTestServer(int version, Func<Packet, Packet> reply)
		{
			m_version = version;
			m_reply = reply;
			m_listener.Start();
			m_thread = new Thread(Serve) { IsBackground = true };
			m_thread.Start();
		}

		public IPEndPoint EndPoint { get { return (IPEndPoint)m_listener.LocalEndpoint; } }

		public string Compression { get; private set; }

		void Serve()
		{
			try
			{
				using (var socket = m_listener.AcceptSocket())
				{
					ProtocolHandlerBase handler = ProtocolHandlerBase.GetDefaultProtocolHandler();
					var buffer = new byte[65536];
					var length = 0;
					while (true)
					{
						var received = socket.Receive(buffer, length, buffer.Length - length, SocketFlags.None);
						if (received == 0) { return; }
						length += received;
						while (length > 0)
						{
							if (buffer[0] == 0)
							{
								// Keep-alive ping: a zero byte and a counter.
								if (length < 9) { break; }
								length -= 9;
								Array.Copy(buffer, 9, buffer, 0, length);
								continue;
							}
							var before = length;
							var packet = handler.DecodePacket(socket, ref buffer, ref length);
							if (packet == null)
							{
								if (length == before) { break; }
								continue;
							}
							if (packet.Command == "ProtocolSupport")
							{
								var answer = new Packet(packet.Identifier, true, "ProtocolSupport", null, null);
								answer.Parameters["Version"] = m_version;
								answer.Parameters["FrameworkID"] = "Microsoft";
								answer.Parameters["FrameworkVersion"] = Environment.Version.ToString();
								answer.Parameters["Compression"] = true;
								socket.Send(handler.EncodePacket(socket, answer));
								if (m_version == 6)
								{
									handler = ProtocolHandlerBase.GetProtocolHandler(6);
									handler.InitializeServer(socket);
								}
								continue;
							}
							Compression = handler is ProtocolHandler6 h6 ? h6.CompressionCurrent : null;
							socket.Send(handler.EncodePacket(socket, m_reply(packet)));
						}
					}
				}
			}
			catch (Exception) when (!m_listener.Server.IsBound)
			{
			}
			catch (SocketException)
			{
			}
		}

		public void Dispose()
		{
			m_listener.Stop();
		}
	}
}
