/*
 * Records that a file id belongs to a share, with the share type and an optional deletion time,
 * packed as a file id string, share id, 16-bit type and a UTC file time where 0 means
 * DateTime.MinValue.
 */
using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public class SharedFile :
	ITransmittable
	{
		private string _fileid;
		private long _shareid;
		private ShareType _sharetype;
		private DateTime _deleteddate;

		public SharedFile()
		{
		}

		public SharedFile(byte[] data)
		{
			this.Unpack(data);
		}

		public string FileID
		{
			get { return _fileid; }
			set { _fileid = value; }
		}

		public long ShareID
		{
			get { return _shareid; }
			set { _shareid = value; }
		}

		public ShareType ShareType
		{
			get { return _sharetype; }
			set { _sharetype = value; }
		}

		public DateTime DeletedDate
		{
			get { return _deleteddate; }
			set { _deleteddate = value; }
		}

		public byte[] Pack()
		{
			using(MemoryStream ms = new MemoryStream())
			{
				using(BinaryWriter sr = new BinaryWriter(ms))
				{
					// A null file id is written as an empty string, so unpacking yields "" rather
					// than null.
					sr.Write( this._fileid == null ? string.Empty : this._fileid );
					sr.Write( this._shareid );
					sr.Write( (short)this._sharetype );
					// 0 stands for an unset date, since ToFileTimeUtc throws for dates before
					// 1601.
					sr.Write( (this._deleteddate == DateTime.MinValue ? 0 : this._deleteddate.ToFileTimeUtc( ) ) );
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
					this._fileid = sr.ReadString();
					this._shareid = sr.ReadInt64();
					this._sharetype = ( ShareType )sr.ReadInt16( );
					long z = sr.ReadInt64( );
					// Non-zero values come back as UTC times.
					this._deleteddate = z == 0 ? DateTime.MinValue : DateTime.FromFileTimeUtc( z );
				}
			}
		}
	}
}
