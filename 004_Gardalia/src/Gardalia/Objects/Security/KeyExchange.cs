/*
 * Carries a passphrase and initialisation vector between peers in one of two byte layouts. Pack
 * pairs with Unpack, and JPack uses a different length prefix.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Gardalia.Interfaces;

namespace Gardalia.Objects.Security
{
	public class KeyExchange : ITransmittable
	{
		private const int VECTOR_SIZE = 16;

		private string _passphrase;
		private byte[] _iv;

		public KeyExchange(string passphrase, byte[] iv)
		{
			_passphrase = passphrase;
			_iv = iv;
		}

		public KeyExchange(byte[] data)
		{
			Unpack(data);
		}

		public string PassPhrase
		{
			get
			{
				return _passphrase;
			}
		}
		public byte[] InitVector
		{
			get
			{
				return _iv;
			}
		}

		/// <summary>
		/// Prefixes the UTF-8 passphrase with a 4-byte Int32 length rather than the 7-bit encoded
		/// prefix Pack uses, so Unpack cannot read its output.
		/// </summary>
		public byte[] JPack()
		{
			byte[] result = null;

			using (MemoryStream stream = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(stream))
				{
					byte[] ppb = Encoding.UTF8.GetBytes(_passphrase);
					writer.Write(ppb.Length);
					writer.Write(ppb);
					writer.Write(_iv);
				}

				result = stream.ToArray();
			}

			return result;
		}

		#region ITransmittable

		public byte[] Pack()
		{
			byte[] result = null;

			using (MemoryStream stream = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(stream))
				{
					writer.Write(_passphrase);
					// The IV is written raw with no length, and Unpack reads it back as exactly
					// VECTOR_SIZE (16) bytes.
					writer.Write(_iv);
				}

				result = stream.ToArray();
			}

			return result;
		}

		public void Unpack(byte[] data)
		{
			using (MemoryStream stream = new MemoryStream(data))
			{
				using (BinaryReader reader = new BinaryReader(stream))
				{
					_passphrase = reader.ReadString();

					_iv = new byte[VECTOR_SIZE];
					// Read can return fewer than 16 bytes if the data ends early, which leaves the
					// rest of the new array zero.
					reader.Read(_iv, 0, VECTOR_SIZE);
				}
			}
		}
		#endregion
	}
}
