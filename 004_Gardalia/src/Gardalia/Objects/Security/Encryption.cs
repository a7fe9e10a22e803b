/*
 * Encrypts and decrypts byte arrays with Rijndael in CBC mode, using a key derived from a
 * passphrase and a random salt. Encrypt writes a header with the total length, salt length,
 * iteration count and salt ahead of the ciphertext, and Decrypt reads that header back to derive
 * the same key. The stream methods build raw CryptoStreams keyed straight from the passphrase,
 * with no header or salt, so both ends need the same passphrase and IV.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Gardalia.Objects.Security
{
	public class Encryption : IEncryption
	{
		private const int SALT_LENGTH = 16;
		private const int KEY_SIZE = 256;
		private const string ALGORITHM = "SHA256";
		private const int MAX_ITERATIONS = 100;

		#region IEncryption

		public byte[] Encrypt(byte[] data, string passphrase, byte[] iv)
		{
			return Encrypt(data, passphrase, iv, ALGORITHM, KEY_SIZE, -1);
		}

		/// <summary>
		/// A length of -1 means all of data; otherwise only the first length bytes are encrypted.
		/// The header is three Int32 values and the 16 salt bytes, 4+4+4+16 = 28 bytes, followed by
		/// the ciphertext.
		/// </summary>
		public byte[] Encrypt(byte[] data, string passphrase, byte[] iv, string algorithm, int keysize, int length)
		{
			byte[] result = null;

			using (RijndaelManaged rijn = new RijndaelManaged())
			{
				int saltlength = SALT_LENGTH;
				byte[] salt = new byte[saltlength];
				using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				{
					rng.GetBytes(salt);
				}

				// The most iterations that Decrypt takes.
				int iterations = MAX_ITERATIONS;

				PasswordDeriveBytes pdb = new PasswordDeriveBytes(passphrase, salt, algorithm, iterations);
				// keysize is in bits, so the default 256 gives a 32-byte key.
				byte[] key = pdb.GetBytes(keysize / 8);

				rijn.Mode = CipherMode.CBC;
				ICryptoTransform t = rijn.CreateEncryptor(key, iv);

				using (MemoryStream objstream = new MemoryStream())
				{
					using (BinaryWriter writer = new BinaryWriter(objstream))
					{
						// Placeholder for the total length, overwritten once the last ciphertext
						// block is written.
						writer.Write(0);
						writer.Write(saltlength);
						writer.Write(iterations);
						writer.Write(salt);

						using (CryptoStream cs = new CryptoStream(objstream, t, CryptoStreamMode.Write))
						{
							cs.Write(data, 0, length == -1 ? data.Length : length);
							// FlushFinalBlock writes the padded last block, so objstream.Length is
							// final before it is stored at offset 0.
							cs.FlushFinalBlock();

							writer.Seek(0, SeekOrigin.Begin);
							writer.Write((int)objstream.Length);
						}
					}

					result = objstream.ToArray();
				}
			}

			return result;
		}

		public byte[] Decrypt(byte[] data, string passphrase, byte[] iv)
		{
			return Decrypt(data, passphrase, iv, ALGORITHM, KEY_SIZE, -1);
		}

		public byte[] Decrypt(byte[] data, string passphrase, byte[] iv, string algorithm, int keysize, int length)
		{
			byte[] output = new byte[data.Length];
			byte[] result;

			using (RijndaelManaged rijn = new RijndaelManaged())
			{
				using (MemoryStream ms = new MemoryStream(length == -1 ? data.Length : length))
				{
					ms.Write(data, 0, length == -1 ? data.Length : length);
					// Skips the leading total-length field, which Decrypt does not use.
					ms.Seek(sizeof(int), SeekOrigin.Begin);

					int iterations = 0, saltlength = 0;
					byte[] salt;

					using (BinaryReader reader = new BinaryReader(ms))
					{
						saltlength = reader.ReadInt32();
						iterations = reader.ReadInt32();

						// Rejects a salt length that runs past the end of the data before any salt
						// bytes are read.
						if (ms.Length - ms.Position < saltlength)
							throw new InvalidDataException("Invalid salt exception");

						salt = reader.ReadBytes(saltlength);

						// Caps the iteration count read from the data at the same 100 that Encrypt
						// writes.
						if (iterations > 100)
							throw new InvalidDataException("Max iterations exceeded");

						PasswordDeriveBytes pdb = new PasswordDeriveBytes(passphrase, salt, algorithm, iterations);
						byte[] key = pdb.GetBytes(keysize / 8);

						rijn.Mode = CipherMode.CBC;
						ICryptoTransform t = rijn.CreateDecryptor(key, iv);

						using (CryptoStream cs = new CryptoStream(ms, t, CryptoStreamMode.Read))
						{
							int read = 0, count;
							// output was sized to the whole input, which is enough because the
							// plaintext is never longer than the ciphertext; the loop reads until
							// the CryptoStream returns 0.
							while ((count = cs.Read(output, read, output.Length - read)) > 0)
								read += count;

							result = new byte[read];
							Buffer.BlockCopy(output, 0, result, 0, read);
						}
					}
				}
			}

			return result;
		}

		public Stream GetEncryptionStream(Stream stream, string passphrase, byte[] iv)
		{
			// Pads the passphrase with NUL characters to 16 and uses its first 16 UTF-8 bytes
			// directly as a 128-bit key, so "abc" becomes abc followed by 13 zero bytes. The
			// returned stream must be closed or flushed to emit the final block.
			if (passphrase.Length < 16)
			{
				passphrase = passphrase.PadRight(16, '\0');
			}

			byte[] pass = new byte[16];
			Buffer.BlockCopy(Encoding.UTF8.GetBytes(passphrase), 0, pass, 0, 16);

			RijndaelManaged rijn = new RijndaelManaged();
			rijn.Mode = CipherMode.CBC;
			ICryptoTransform t = rijn.CreateEncryptor(pass, iv);

			Stream s = new CryptoStream(stream, t, CryptoStreamMode.Write);
			return s;
		}

		/// <summary>
		/// Uses the same 16-byte key rule as GetEncryptionStream and yields decrypted data as it is
		/// read from stream.
		/// </summary>
		public Stream GetDecryptionStream(Stream stream, string passphrase, byte[] iv)
		{
			if (passphrase.Length < 16)
			{
				passphrase = passphrase.PadRight(16, '\0');
			}

			byte[] pass = new byte[16];
			Buffer.BlockCopy(Encoding.UTF8.GetBytes(passphrase), 0, pass, 0, 16);
			RijndaelManaged rijn = new RijndaelManaged();
			rijn.Mode = CipherMode.CBC;
			ICryptoTransform t = rijn.CreateDecryptor(pass, iv);
			Stream s = new CryptoStream(stream, t, CryptoStreamMode.Read);
			return s;
		}
		#endregion
	}

}
