/*
 * Carries thumbnail bytes for a data id plus two optional colour strings. Pack writes the id, an
 * Int32 byte count and the raw bytes, then writes the colours only when they are present. Unpack
 * reads each colour only if bytes remain, so payloads with neither, one or both colours all load.
 */
using Gardalia.Interfaces;
using System.Diagnostics;
using System.IO;

namespace Gardalia.Objects
{
	public class ThumbnailData : ITransmittable
	{
		private long _dataid;
		private byte[] _thumbnaildata;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _primaryColour;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _secondaryColour;

		public ThumbnailData( long dataid, byte[] thumbnail, string primaryColour = null, string secondaryColour = null)
		{
			this._dataid = dataid;
			this._thumbnaildata = thumbnail;
			this.PrimaryColour = primaryColour;
			this.SecondaryColour = secondaryColour;
		}

		public ThumbnailData( byte[] data )
		{
			this.Unpack( data );
		}

		public long DataId
		{
			get { return this._dataid; }
		}

		public byte[] Thumbnail
		{
			get { return this._thumbnaildata; }
			set { this._thumbnaildata = value; }
		}

		public string PrimaryColour
		{
			get { return this._primaryColour; }
			set { this._primaryColour = value; }
		}

		public string SecondaryColour
		{
			get { return this._secondaryColour; }
			set { this._secondaryColour = value; }
		}

		public byte[] Pack()
		{
			using(MemoryStream ms = new MemoryStream())
			{
				using(BinaryWriter sw = new BinaryWriter(ms))
				{
					sw.Write( this._dataid );
					sw.Write( this._thumbnaildata.Length );
					// The explicit length is needed because Write(byte[]) adds no prefix; Unpack
					// uses it to know where the image ends.
					sw.Write( this._thumbnaildata );

					// The secondary colour is written only after a primary one, since Unpack
					// assigns the first trailing string to PrimaryColour; for example, a 100-byte
					// image with no colours packs to 8 + 4 + 100 = 112 bytes.
					if (!string.IsNullOrWhiteSpace(this.PrimaryColour))
					{
						sw.Write(this.PrimaryColour);

						if (!string.IsNullOrWhiteSpace(this.SecondaryColour))
							sw.Write(this.SecondaryColour);
					}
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
					this._dataid = sr.ReadInt64( );
					int bytelength = sr.ReadInt32( );
					this._thumbnaildata = sr.ReadBytes( bytelength );

					if (ms.Position < ms.Length)
					{
						this.PrimaryColour = sr.ReadString();
					}

					if (ms.Position < ms.Length)
					{
						this.SecondaryColour = sr.ReadString();
					}
				}
			}
		}
	}
}
