// Part of the stand-in for the Gardalia backup server: the data-stream port of each service, and the
// identifier with which a client names the stream it connects for.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GardaliaServer
{
	public static class DataListener
	{
		/// <summary>
		/// Accepts connections until the listener stops, each handled on a thread of its own.
		/// </summary>
		public static void Accept(TcpListener listener, Action<Socket> handle)
		{
			while (true)
			{
				Socket socket;
				try
				{
					socket = listener.AcceptSocket();
				}
				catch (Exception)
				{
					return;
				}
				new Thread(() => handle(socket)) { IsBackground = true }.Start();
			}
		}

		/// <summary>
		/// The 32-character identifier the client sends first; null when it closes before.
		/// </summary>
		public static string ReadIdentifier(Stream stream)
		{
			byte[] id = Server.ReadExactly(stream, 32);
			return id == null ? null : Encoding.ASCII.GetString(id);
		}
	}
}
