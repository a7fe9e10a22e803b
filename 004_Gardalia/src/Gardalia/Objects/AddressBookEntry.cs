using System;
using System.Linq;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	/// <summary>
	/// 	A wrapper for sending address book details.
	/// </summary>
	public class AddressBookEntry : ITransmittable
	{
		String _emailaddress;
		String _firstName;
		String _lastName;

		public AddressBookEntry()
		{

		}

		public AddressBookEntry(String FirstName, String LastName, String email)
		{
			this.FirstName = FirstName;
			this.LastName = LastName;
			this.EmailAddress = email;
		}

		public AddressBookEntry(byte[] data)
		{
			this.Unpack(data);
		}
		
		public String EmailAddress
		{
			get { return _emailaddress; }
			set { _emailaddress = value; }
		}

		public String LastName
		{
			get { return _lastName; }
			set { _lastName = value; }
		}

		public String FirstName
		{
			get { return _firstName; }
			set { _firstName = value; }
		}

		/// <summary>
		/// 	Packs the address book data into a neat binary data block for network transmission
		/// </summary>
		/// <returns>
		/// 	A <see cref="System.Byte"/>
		/// </returns>
		public byte[] Pack()
		{
			using (MemoryStream ms = new MemoryStream())
			using (BinaryWriter bw = new BinaryWriter(ms))
			{
				// The email comes first so that Unpack can accept a block holding only the email.
				bw.Write(_emailaddress);
				// Null names are written as empty strings, so a round trip gives "" rather than
				// null.
				bw.Write(_firstName ?? string.Empty);
				bw.Write(_lastName ?? string.Empty);

				return ms.ToArray();
			}
		}
		
		/// <summary>
		/// 	Unpacks a binary data block into its object parts
		/// </summary>
		/// <param name="data">
		/// 	A <see cref="System.Byte"/>
		/// </param>
		public void Unpack(byte[] data)
		{
			using (MemoryStream ms = new MemoryStream(data))
			using (BinaryReader br = new BinaryReader(ms))
			{
				this._emailaddress = br.ReadString();
				
				// For an email-only block the names keep their previous values, which are null on
				// a new object.
				if (ms.Position < ms.Length)
				{
					this._firstName = br.ReadString();
					this._lastName = br.ReadString();
				}
			}
		}

		/// <summary>
		/// Equality and the hash use only the email address, compared case-sensitively; an entry
		/// also equals a string holding that address.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is AddressBookEntry) && !(obj is String)) return false;

			if (obj is AddressBookEntry)
				return ((AddressBookEntry) obj).Equals(EmailAddress);
			else
				return EmailAddress.Equals(obj);
		}

		public override int GetHashCode()
		{
			return this.EmailAddress.GetHashCode();
		}
	}
}
