/*
 * Carries a share record and converts it to and from a fixed-order binary form through Pack and
 * Unpack. Dates travel as UTC file times, with zero meaning DateTime.MinValue. The name is an
 * optional trailing string, so shorter payloads that end before it still unpack.
 */
using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public class Share :
	ITransmittable
	{
		private long _id;
		private ShareType _type;
		private long _rootid;
		private DateTime _deleteddate;
		private DateTime _updateddate;
		private long _updatedby;
		private byte[] _rowversion;
		private long _owner;
		private bool _publicdownload;
		private SharePermission _permission;
		private string _name;


		public Share()
		{
		}

		public Share( long id )
		{
			this._id = id;
		}

		public Share(byte[] data)
		{
			Unpack(data);
		}

		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		public long Id
		{
			get { return _id; }
			set { _id = value; }
		}

		public ShareType Type
		{
			get { return _type; }
			set { _type = value; }
		}

		public long RootId
		{
			get { return _rootid; }
			set { _rootid = value; }
		}

		public DateTime DeletedDate
		{
			get { return _deleteddate; }
			set { _deleteddate = value; }
		}

		public DateTime UpdatedDate
		{
			get { return _updateddate; }
			set { _updateddate = value; }
		}

		public long UpdatedBy
		{
			get { return _updatedby; }
			set { _updatedby = value; }
		}

		public byte[] RowVersion
		{
			get { return _rowversion; }
			set { _rowversion = value; }
		}

		public long Owner
		{
			get { return _owner; }
			set { _owner = value; }
		}

		public bool PublicDownload
		{
			get { return _publicdownload; }
			set { _publicdownload = value; }
		}

		public SharePermission Permission
		{
			get { return _permission; }
			set { _permission = value; }
		}

		public byte[] Pack( )
		{
			using(MemoryStream ms = new MemoryStream())
			{
				using(BinaryWriter sw = new BinaryWriter(ms))
				{
					sw.Write( this.Id );
					sw.Write( (short)this.Type );
					sw.Write( this.RootId );
					// DateTime.MinValue is sent as 0 because ToFileTimeUtc throws for dates before
					// 1601; Unpack maps 0 back to MinValue.
					sw.Write( this.DeletedDate == DateTime.MinValue ? 0 : this.DeletedDate.ToFileTimeUtc( ) );
					sw.Write( this.UpdatedDate == DateTime.MinValue ? 0 : this.UpdatedDate.ToFileTimeUtc( ) );
					sw.Write( this.UpdatedBy );
					// An absent row version is written as eight zero bytes. Unpack reads exactly 8
					// bytes here, so a row version of any other non-zero length would shift every
					// later field.
					sw.Write( this._rowversion == null || this._rowversion.Length == 0 ? new byte[8] : this._rowversion );//holds the updated version binary
					sw.Write( this.Owner );
					sw.Write( this.PublicDownload );
					sw.Write( (short)this.Permission );
					// Null is written as an empty string because BinaryWriter rejects null
					// strings.
					sw.Write( this.Name ?? string.Empty );
				}

				// ToArray is called after the writer is disposed, which flushes it; MemoryStream
				// still allows ToArray once closed.
				return ms.ToArray();
			}
		}

		public void Unpack( byte[] data )
		{

			using(MemoryStream ms = new MemoryStream(data))
			{
				using(BinaryReader sr = new BinaryReader(ms))
				{
					this._id = sr.ReadInt64( );
					this._type = (ShareType)sr.ReadInt16( );
					this._rootid = sr.ReadInt64( );
					long z = sr.ReadInt64( );
					this._deleteddate = z == 0 ? DateTime.MinValue : DateTime.FromFileTimeUtc( z );
					long x = sr.ReadInt64( );
					this._updateddate = x == 0 ? DateTime.MinValue : DateTime.FromFileTimeUtc( x );
					
					this._updatedby = sr.ReadInt64();//these will always be long enough
					this._rowversion = sr.ReadBytes(8);

					this.Owner = sr.ReadInt64( );
					this.PublicDownload = sr.ReadBoolean( );
					// The fixed part ends after Permission at 61 bytes; a payload of exactly that
					// length leaves _name untouched, which is null for an instance built from
					// bytes.
					this.Permission = (SharePermission)sr.ReadInt16( );

					//Backwards compatible string
					if(ms.Position < ms.Length)
						this._name = sr.ReadString( );
				}
			}
		}
	}
}
