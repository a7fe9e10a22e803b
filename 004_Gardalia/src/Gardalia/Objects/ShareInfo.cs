/*
 * Describes a share being created for a file: addresses, type, permissions, a personal message, a
 * name and two flags. Most values are fixed by the constructor or by Unpack and exposed read-only;
 * only PublicDownload, StoreAddresses and ShareId can change afterwards. The packed order is file
 * id, permissions, message, type, the two flags, share id, a 32-bit address count with the
 * addresses, and an optional trailing name.
 */
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public class ShareInfo :
	ITransmittable
	{
		private string _fileid;
		private string[] _addresses;
		private ShareType _sharetype;
		private string _personalmessage;
		private SharePermission _permissions;
		private string _sharename;
		/// <summary>
		/// PublicDownload starts true and the constructor does not set it, so it stays true unless
		/// changed through the property.
		/// </summary>
		private bool _publicdownload = true;
		private bool _storeaddresses = true;
		private long _shareid = 0;

		public ShareInfo ( string fileid, string sharename, string[] addresses, ShareType type, string personalmessage, SharePermission permission, bool storeAddresses )
		{
			this._fileid = fileid;
			this._addresses = addresses;
			this._sharetype = type;
			this._personalmessage = personalmessage;
			this._permissions = permission;
			this._storeaddresses = storeAddresses;
			this._sharename = sharename;
		}

		public ShareInfo(byte[] data)
		{
			Unpack(data);
		}

		public string FileId
		{
			get { return _fileid; }
		}

		public string[] Addresses
		{
			get { return _addresses; }
		}

		public ShareType ShareType
		{
			get { return _sharetype; }
		}

		public string ShareName
		{
			get { return _sharename; }
		}

		public string PersonalMessage
		{
			get { return _personalmessage; }
		}

		public SharePermission Permissions
		{
			get { return _permissions; }
		}

		public bool PublicDownload
		{
			get { return _publicdownload; }
			set { _publicdownload = value; }
		}

		public bool StoreAddresses
		{
			get { return _storeaddresses; }
			set { _storeaddresses = value; }
		}

		public long ShareId {
			get { return _shareid; }
			set { _shareid = value; }
		}

		public byte[] Pack( )
		{
			using(MemoryStream ms = new MemoryStream())
			{
				using(BinaryWriter sw = new BinaryWriter(ms))
				{
					sw.Write( this._fileid );
					sw.Write( (short)this._permissions );
					// FileId, PersonalMessage and Addresses have no null guard, so all three must
					// be non-null when Pack runs; only the name is replaced by an empty string.
					sw.Write( this._personalmessage );
					sw.Write( (short)this._sharetype );
					sw.Write( this._publicdownload );
					sw.Write( this._storeaddresses );
					sw.Write( this._shareid );
					// The count is an Int32 here, unlike the Int16 count in ShareDetails, and
					// Unpack reads it back with ReadInt32.
					sw.Write( this._addresses.Length );

					foreach(string address in this._addresses)
						sw.Write( address );

					sw.Write( this._sharename ?? string.Empty );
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
					this._permissions = (SharePermission)sr.ReadInt16();
					this._personalmessage = sr.ReadString();
					this._sharetype = (ShareType)sr.ReadInt16 ();
					this._publicdownload = sr.ReadBoolean();
					this._storeaddresses = sr.ReadBoolean();
					this._shareid = sr.ReadInt64();

					int addressCount = sr.ReadInt32();

					this._addresses = new string[addressCount];

					for(int i = 0; i < addressCount; i++)
						this._addresses[i] = sr.ReadString();

					//Backwards compatible string
					if(ms.Position < ms.Length)
						this._sharename = sr.ReadString( );
				}
			}
		}
	}
}
