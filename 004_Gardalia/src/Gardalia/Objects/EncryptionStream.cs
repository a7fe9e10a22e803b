/*
 * Buffers reads from an underlying stream so each Read returns exactly the requested number of
 * bytes until the stream runs out.
 */
using System;
using System.IO;

namespace Gardalia.Objects
{
	public class EncryptionStream
	{
		private IEncryption _encryption;
		private Stream _stream;
		private MemoryStream _ms = new MemoryStream();

		public EncryptionStream(Stream baseStream, IEncryption encryption, int blockSize)
		{
			_stream = baseStream;
			_encryption = encryption;
		}

		public int Read(byte[] buffer, int length)
		{
			int actual = length;
			int read = 0;

			// Reads until at least length bytes are buffered, and a read may overshoot: asking for
			// 10 while holding 6 can bring the total to 16. A zero-byte read means end of stream,
			// so only what is buffered gets returned.
			while ((_ms.Length < length) && _stream.CanRead)
			{
				byte[] data = new byte[length];
				int size = _stream.Read(data, 0, length);
				read += size;
				_ms.Write(data, 0, size);

				if (size == 0)
				{
					actual = (int)_ms.Length;
					break;
				}
			}

			byte[] orig = _ms.ToArray();
			byte[] remaining = new byte[_ms.Length - actual];

			Buffer.BlockCopy(orig, 0, buffer, 0, actual);
			Buffer.BlockCopy(orig, actual, remaining, 0, (int)(_ms.Length - actual));

			// Bytes beyond actual are put back at the start of the buffer for the next call; with
			// 16 buffered and 10 requested, 6 carry over.
			_ms.SetLength(0);
			_ms.Write(remaining, 0, remaining.Length);

			return actual;
		}
	}
}
