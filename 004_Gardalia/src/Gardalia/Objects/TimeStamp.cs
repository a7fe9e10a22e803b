/*
 * Wraps a version index as raw bytes. Pack writes them with no length prefix, and Unpack accepts
 * only an 8-byte payload, keeping anything else as an empty array.
 */
using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	[Serializable]
	public class TimeStamp : ITransmittable
	{
		private byte[] _index;

		public TimeStamp( byte[] index, bool istimestamp)
		{
			this._index = index;
		}

		public TimeStamp(byte[] data)
		{
			Unpack(data);
		}

		public byte[] Index
		{
			get { return this._index; }
			set { this._index = value; }
		}

		public byte[] Pack()
		{
			using(MemoryStream ms = new MemoryStream())
			{
				using(BinaryWriter sw = new BinaryWriter(ms))
				{
					sw.Write( this._index );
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
					// An 8-byte payload becomes the index; a payload of any other length,
					// including an empty one, yields a zero-length index.
					if(ms.Length == 8)
						this._index = sr.ReadBytes(8);//long
					else
						this._index = new byte[0];//0 length for forward-compatability
				}
			}

		}
	}
}
