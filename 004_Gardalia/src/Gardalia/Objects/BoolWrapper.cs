/*
 * Wraps one bool as ITransmittable: Pack writes it as a single byte through BinaryWriter, and
 * Unpack reads it back from the first byte, ignoring any bytes that follow.
 */
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public class BoolWrapper : ITransmittable
	{
		private bool _value;

		public BoolWrapper(bool val)
		{
			_value = val;	
		}

		public BoolWrapper(byte[] data)
		{
			this.Unpack(data);
		}

		public bool Value
		{
			get { return _value; }
			set { _value = value; }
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
				_value = br.ReadBoolean();
			}
		}
	}
}
