/*
 * Carries one read-only 64-bit unsigned checksum as ITransmittable: Pack writes eight
 * little-endian bytes through BinaryWriter, and Unpack reads the first eight back, throwing
 * EndOfStreamException on shorter input.
 */
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public class ChecksumWrapper : ITransmittable
	{
		private ulong _value;
		
		public ChecksumWrapper(ulong val)
		{
			_value = val;
		}

		public ChecksumWrapper (byte[] data)
		{
			this.Unpack(data);
		}

		public ulong Value
		{
			get { return _value; }
		}
		
		public byte[] Pack()
		{
			using (MemoryStream ms = new MemoryStream())
			using (BinaryWriter bw = new BinaryWriter(ms))
			{
				bw.Write(_value);

				return ms.ToArray();
			}
		}

		public void Unpack(byte[] data)
		{
			using (MemoryStream ms = new MemoryStream(data))
			using (BinaryReader br = new BinaryReader(ms))
			{
				_value = br.ReadUInt64();
			}
		}
	}
}
