/*
 * Tracks one upload's progress for a data id: position, total block size, block number, lock state
 * and time, client id and a partial checksum. Pack and Unpack share a fixed 69-byte layout of four
 * Int64 values, an Int32, a bool, a file time, an Int64 and a 16-byte decimal. Any change must be
 * made in both methods in the same order.
 */
using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public class Upload :
	ITransmittable
	{
		private long _id;
		private long _dataid;
		private long _position;
		private long _totalblocksize;
		private int _blocknumber;
		private bool _locked;
		private DateTime _lockdate;
		private long _clientid;
		private decimal _partialchecksum;

		public Upload ()
		{
		}

		public Upload ( long id )
		{
			this._id = id;
		}

		public Upload (byte[] data)
		{
			this.Unpack(data);
		}

		public long Id
		{
			get { return _id; }
			set { _id = value; }
		}

		public long DataId
		{
			get { return _dataid; }
			set { _dataid = value; }
		}

		/// <summary>
		/// Positon is backed by _position and is the value packed third.
		/// </summary>
		public long Positon
		{
			get { return _position; }
			set { _position = value; }
		}

		public long TotalBlockSize
		{
			get { return _totalblocksize; }
			set { _totalblocksize = value; }
		}

		public int BlockNumber
		{
			get { return _blocknumber; }
			set { _blocknumber = value; }
		}

		public bool Locked
		{
			get { return _locked; }
			set { _locked = value; }
		}

		public DateTime LockDate
		{
			get { return _lockdate; }
			set { _lockdate = value; }
		}

		public long ClientId
		{
			get { return _clientid; }
			set { _clientid = value; }
		}

		public decimal PartialChecksum
		{
			get { return _partialchecksum; }
			set { _partialchecksum = value; }
		}

		public byte[] Pack()
		{
			using(MemoryStream ms = new MemoryStream())
			{
				using(BinaryWriter sr = new BinaryWriter(ms))
				{
					sr.Write(this._id);
					sr.Write(this._dataid);
					sr.Write(this._position);
					sr.Write(this._totalblocksize);
					sr.Write(this._blocknumber);
					sr.Write(this._locked);
					// MinValue is sent as 0, since ToFileTimeUtc throws for dates before 1601;
					// Unpack turns 0 back into MinValue.
					sr.Write( ( this._lockdate == DateTime.MinValue ? 0 : this._lockdate.ToFileTimeUtc() ) );
					sr.Write(this._clientid);
					// The decimal takes 16 bytes, written and read with the decimal methods of
					// BinaryWriter and BinaryReader.
					sr.Write(this._partialchecksum);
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
					// temp holds the raw file time so that 0 can be checked before conversion.
					long temp = 0;
					this._id = sr.ReadInt64();
					this._dataid = sr.ReadInt64();
					this._position = sr.ReadInt64();
					this._totalblocksize = sr.ReadInt64();
					this._blocknumber = sr.ReadInt32();
					this._locked = sr.ReadBoolean();
					temp = sr.ReadInt64( );
					this._lockdate = temp == 0 ? DateTime.MinValue : DateTime.FromFileTimeUtc( temp );
					this._clientid = sr.ReadInt64();
					this._partialchecksum = sr.ReadDecimal();
				}
			}
		}
	}
}
