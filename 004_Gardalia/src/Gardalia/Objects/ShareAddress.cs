/*
 * Describes adding or removing one address on a share, packed as share id, length-prefixed address
 * and a flag.
 */
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public class ShareAddress :
	ITransmittable
	{
		private long _shareid;
		private string _address;
		/// <summary>
		/// Defaults to true, so a new instance means adding until Deleting or Adding is set.
		/// </summary>
		private bool _adding = true;

		public ShareAddress( byte[] data )
		{
			this.Unpack( data );
		}

		public ShareAddress ()
		{
		}

		public long ShareID
		{
			get { return _shareid; }
			set { _shareid = value; }
		}

		public string Address
		{
			get { return _address; }
			set { _address = value; }
		}

		public bool Adding
		{
			get { return _adding; }
			set { _adding = value; }
		}

		/// <summary>
		/// Deleting is not a separate field but the inverse of _adding, so setting either property
		/// changes both.
		/// </summary>
		public bool Deleting
		{
			get { return !_adding; }
			set { _adding = !value; }
		}

		public byte[] Pack( )
		{
			using(MemoryStream ms = new MemoryStream())
			{
				using(BinaryWriter sw = new BinaryWriter(ms))
				{
					sw.Write(this._shareid);
					// Address must be set before Pack, since BinaryWriter throws on a null string.
					sw.Write(this._address);
					sw.Write(this._adding);
				}

				return ms.ToArray();
			}
		}

		public void Unpack( byte[] data )
		{
			using(MemoryStream ms = new MemoryStream(data))
			{
				using(BinaryReader sr = new BinaryReader(ms))
				{
					this._shareid = sr.ReadInt64();
					this._address = sr.ReadString();
					this._adding = sr.ReadBoolean();
				}
			}
		}
	}
}
