/*
 * Holds the details of a share as seen for one file id, built from a Share plus an address list or
 * unpacked from bytes. Pack and Unpack use the same order: share id, root id, file id, type,
 * permission, a 16-bit address count with that many strings, then the share name, which older
 * payloads may lack.
 */
using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public class ShareDetails : ITransmittable
	{
		SharePermission _permission;
		string _sharename;
		private long _shareid = 0;
		private long _rootid = 0;
		private string _fileid = string.Empty;
		private ShareType _sharetype = ShareType.None;
		/// <summary>
		/// Fields start as empty values so a default instance packs without hitting a null string
		/// or a null array.
		/// </summary>
		private string[] _addresses = new string[0];

		public ShareDetails()
		{
		}

		public ShareDetails(string fileid)
		{
			_fileid = fileid;
		}

		public ShareDetails(string fileid, Share share)
			: this(fileid, share, new string[0])
		{
		}

		public ShareDetails(string fileid, Share share, string[] addresses)
		{
			_fileid = fileid;
			_shareid = share.Id;
			_sharetype = share.Type;
			_permission = share.Permission;
			_rootid = share.RootId;

			// A null address list keeps the empty array, so Pack still has an array to count.
			if(addresses != null)
				_addresses = addresses;

			_sharename = share.Name ?? string.Empty;
		}

		public ShareDetails( byte[] data )
		{
			Unpack(data);
		}

		public long ShareID
		{
			get { return _shareid; }
			set { _shareid = value; }
		}	

		public string FileId
		{
			get { return _fileid; }
			set { _fileid = value; }
		}

		public ShareType ShareType
		{
			get { return _sharetype; }
			set { _sharetype = value; }
		}

		public SharePermission Permission
		{
			get { return _permission; }
			set { _permission = value; }
		}

		public string[] Addresses
		{
			get { return _addresses; }
			set { _addresses = value; }
		}

		public string ShareName
		{
			get { return _sharename; }
			set { _sharename = value; }
		}

		/// <summary>
		/// ITransmittable override  
		/// </summary>
		/// <returns></returns>
		public byte[] Pack( )
		{
			using(MemoryStream ms = new MemoryStream())
			{
				using(BinaryWriter sw = new BinaryWriter(ms))
				{
					sw.Write( this._shareid );
					sw.Write( this._rootid );
					sw.Write( this._fileid );
					sw.Write( (short) this._sharetype );
					sw.Write( (short) this._permission );
					// The count is written as Int16 and read back as Int16; for example, three
					// addresses give the bytes 03 00 followed by three length-prefixed strings.
					sw.Write( (short) this._addresses.Length );

					foreach(string address in this._addresses)
						sw.Write( address );

					sw.Write(this._sharename ?? "");
				}

				return ms.ToArray();
			}
		}

		/// <summary>
		/// ITransmittable override  
		/// </summary>
		/// <param name="data"></param>
		public void Unpack( byte[] data )
		{
			using(MemoryStream ms = new MemoryStream(data))
			{
				using(BinaryReader sr = new BinaryReader(ms))
				{
					this._shareid = sr.ReadInt64( );
					this._rootid = sr.ReadInt64( );
					this._fileid = sr.ReadString( );
					this._sharetype = (ShareType)sr.ReadInt16( );
					// These casts accept any 16-bit value without checking that it names a defined
					// enum member.
					this._permission = (SharePermission)sr.ReadInt16( );
					short addressCount = sr.ReadInt16( );
					// With a count of zero this makes an empty array and the loop reads nothing.
					this._addresses = new string[addressCount];

					for(int i = 0; i < addressCount; i++)
						this._addresses[i] = sr.ReadString( );

					//Backwards compatible string
					if(ms.Position < ms.Length)
						this._sharename = sr.ReadString( );
				}
			}
		}
	}
}
