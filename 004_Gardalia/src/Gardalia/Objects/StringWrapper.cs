/*
 * Wraps a single string so it can be sent as an ITransmittable; the packed form is just that
 * string with BinaryWriter's length prefix.
 */
using Gardalia.Interfaces;
using System.IO;

namespace Gardalia.Objects
{
	public class StringWrapper : ITransmittable
	{
		private string _value;

		public StringWrapper( string val )
		{
			this._value = val;
		}

		public StringWrapper( byte[] data )
		{
			this.Unpack( data );
		}

		public string Value
		{
			get { return this._value; }
			set { this._value = value; }
		}

		public byte[] Pack()
		{
			using(MemoryStream ms = new MemoryStream())
			{
				using(BinaryWriter sw = new BinaryWriter(ms))
				{
					// The value must be non-null here, since BinaryWriter throws on a null string.
					sw.Write(this._value);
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
					_value = sr.ReadString();
				}
			}
			
		}
	}
}
