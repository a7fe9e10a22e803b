/*
 * Names a transfer server host and port, packed as a length-prefixed string followed by a 4-byte
 * Int32.
 */
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public class TransferServer :
	ITransmittable
	{
		private string _server;
		private int _port;

		/// <summary>
		/// Copies both values from another instance; clone must be non-null.
		/// </summary>
		public TransferServer( TransferServer clone)
		{
			_server = clone.Server;
			_port = clone.Port;
		}

		public TransferServer(string server, int port)
		{
			_server = server;
			_port = port;
		}

		public TransferServer()
		{
		}

		public TransferServer(byte[] data)
		{
			this.Unpack(data);
		}

		public string Server
		{
			get { return _server; }
			set { _server = value; }
		}

		public int Port
		{
			get { return _port; }
			set { _port = value; }
		}

		public byte[] Pack()
		{
			using(MemoryStream ms = new MemoryStream())
			{
				using(BinaryWriter sr = new BinaryWriter(ms))
				{
					// Server must be set before Pack, since BinaryWriter throws on a null string;
					// a default instance has no server.
					sr.Write( this._server );
					sr.Write( this._port );
				}

				return ms.ToArray();
			}
		}

		public void Unpack(byte[] data)
		{
			using(MemoryStream ms = new MemoryStream(data))
			{
				using(BinaryReader sr = new BinaryReader(ms))
				{
					this._server = sr.ReadString();
					this._port = sr.ReadInt32();
				}
			}
		}
	}
}
