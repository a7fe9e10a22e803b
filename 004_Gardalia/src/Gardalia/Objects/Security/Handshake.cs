/*
 * Holds an RSA key for the start of a key exchange. The generating side keeps the private key and
 * sends only the public key, and the receiving side rebuilds an RSA object from it. A receiver can
 * therefore only Encrypt, while Decrypt needs the instance that generated the pair. Pack and
 * Unpack carry the public key as XML text, and JUnpack accepts a raw modulus and exponent instead.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using Gardalia.Interfaces;

namespace Gardalia.Objects.Security
{
	public class Handshake : ITransmittable, IDisposable
	{
		public const int KEYSIZE = 3072;

		private string _publicKey;
		private string _privateKey;
		private RSACryptoServiceProvider _rsa;

		public Handshake()
			: this(true)
		{
		}
		/// <summary>
		/// With generate false no key exists, so Unpack or JUnpack must run before Encrypt or
		/// Decrypt.
		/// </summary>
		public Handshake(bool generate)
		{
			System.Diagnostics.Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "Handshake Constructor");
			//generate a super strong new encryption key...
			try
			{
				if (generate)
				{
					_rsa = new RSACryptoServiceProvider(Handshake.KEYSIZE);
          // Keeps the generated key out of the machine's key container, so it lives only in this
          // object.
          _rsa.PersistKeyInCsp = false;
					_privateKey = _rsa.ToXmlString(true);
					_publicKey = _rsa.ToXmlString(false);
				}
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError, "Error in handshake constructor\r\n" + e.ToString());
				throw;
			}
		}

		public Handshake(byte[] data)
		{
			Unpack(data);
		}

		#region ITransmittable

		public byte[] Encrypt(byte[] data)
		{
			try
			{
				// false selects PKCS#1 v1.5 padding, which limits one call to 384 - 11 = 373 bytes
				// with a 3072-bit key.
				return _rsa.Encrypt(data, false);
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError, "Error in Handshake.Encrypt\r\n" + e.ToString());
				throw;
			}
		}

		public byte[] Decrypt(byte[] data)
		{
			try
			{
				return _rsa.Decrypt(data, false);
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError, "Error in Handshake.Decrypt\r\n" + e.ToString());
				throw;
			}
		}

		public byte[] Pack()
		{
			byte[] output;

			using (MemoryStream stream = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(stream))
				{
					writer.Write(_publicKey);
				}

				output = stream.ToArray();
			}

			return output;
		}

		public void Unpack(byte[] data)
		{
			using (MemoryStream stream = new MemoryStream(data))
			{
				using (BinaryReader reader = new BinaryReader(stream))
				{
					_publicKey = reader.ReadString();
				}
			}

			_rsa = new RSACryptoServiceProvider();
			_rsa.FromXmlString(_publicKey);
		}

		/// <summary>
		/// Expects an Int32 length and that many modulus bytes, then an Int32 length and the
		/// exponent bytes; the lengths are read little-endian by BinaryReader.
		/// </summary>
		public void JUnpack(byte[] data)
		{
			using (MemoryStream stream = new MemoryStream(data))
			{
				using (BinaryReader reader = new BinaryReader(stream))
				{
					int length = reader.ReadInt32();
					byte[] modulus = reader.ReadBytes(length);

					int elength = reader.ReadInt32();
					byte[] exponent = reader.ReadBytes(elength);

					_rsa = new RSACryptoServiceProvider();
					RSAParameters param = new RSAParameters();
					param.Exponent = exponent;
					param.Modulus = modulus;
					_rsa.ImportParameters(param);
				}
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			try
			{
				if (_rsa != null)
				{
					_rsa.Clear();

					_rsa.Dispose();
				}
			}
			finally
			{
				// The finally block clears the field even if Clear or Dispose throws.
				_rsa = null;
			}

			_publicKey = null;
			_privateKey = null;
		}

		#endregion
		#endregion
	}
}
