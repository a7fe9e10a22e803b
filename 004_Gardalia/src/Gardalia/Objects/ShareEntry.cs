/*
 * Links one account to one share with an optional deletion time, packed as exactly 24 bytes: share
 * id, account id and a UTC file time where 0 stands for DateTime.MinValue.
 */
using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public class ShareEntry :
	ITransmittable
	{
		private long _shareid;
		private long _accountid;
		private DateTime _deleteddate;

		public ShareEntry ()
		{
		}

		public ShareEntry( byte[] data )
		{
			Unpack(data);
		}

		public long ShareId
		{
			get { return _shareid; }
			set { _shareid = value; }
		}

		public long AccountId
		{
			get { return _accountid; }
			set { _accountid = value; }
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
					sr.Write( this._shareid );
					sr.Write( this._accountid );
					// MinValue is sent as 0 because ToFileTimeUtc throws for dates before 1601.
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
					this._shareid = sr.ReadInt64();
					this._accountid = sr.ReadInt64();
					long z = sr.ReadInt64( );
					// A read value of 0 restores MinValue, so an unset date round-trips unchanged;
					// other values come back with DateTimeKind.Utc.
					this._deleteddate = z == 0 ? DateTime.MinValue : DateTime.FromFileTimeUtc( z );
				}
			}
		}
	}
}
