using System;
using System.Linq;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	/// <summary>
	/// 	Contains details regarding a user's billing information.
	/// </summary>
	public class BillingDetailsWrapper : ITransmittable
	{
		public bool IsTrialAccount;
		public DateTime RenewalDate, CardExpiry;
		public bool HasCardDetails;
		public string ProductName, CompanyName;

		public BillingDetailsWrapper(bool isTrialAccount, DateTime renewalDate, bool hasCardDetails, DateTime cardExpiry, string productName, string companyName)
		{
			this.IsTrialAccount = isTrialAccount;
			this.RenewalDate = renewalDate;
			this.HasCardDetails = hasCardDetails;
			this.CardExpiry = cardExpiry;
			this.ProductName = productName;
			this.CompanyName = companyName;
		}

		public BillingDetailsWrapper(byte[] data)
		{
			this.Unpack(data);
		}

		/// <summary>
		/// 	Packs the object up into a byte array suitable for transmission
		/// 	over a network channel.
		/// </summary>
		/// <returns>
		/// 	The packed byte array representing this object
		/// </returns>
		public byte[] Pack()
		{
			using (MemoryStream ms = new MemoryStream())
			using (BinaryWriter bw = new BinaryWriter(ms))
			{
				// The field order is the wire format: two flags, two Int64 file times, then the
				// names, and Unpack reads them in this order.
				bw.Write(IsTrialAccount);
				bw.Write(HasCardDetails);

				// DateTime.MinValue is sent as 0 because ToFileTimeUtc throws for dates before the
				// file-time epoch; Unpack maps 0 back to MinValue.
				long trialNum = RenewalDate == DateTime.MinValue ? 0 : RenewalDate.ToFileTimeUtc();
				long cardNum = CardExpiry == DateTime.MinValue ? 0 : CardExpiry.ToFileTimeUtc();

				bw.Write(trialNum);
				bw.Write(cardNum);

				// Null names are sent as empty strings, so they come back as "" rather than null.
				bw.Write(ProductName ?? string.Empty);
				bw.Write(CompanyName ?? string.Empty);

				return ms.ToArray();
			}
		}

		/// <summary>
		/// 	Unpacks the data from its network transmission format into our format.
		/// </summary>
		/// <param name="data">
		/// 	The data to unpack into this object
		/// </param>
		public void Unpack(byte[] data)
		{
			using (MemoryStream ms = new MemoryStream(data))
			using (BinaryReader br = new BinaryReader(ms))
			{
				IsTrialAccount = br.ReadBoolean();
				HasCardDetails = br.ReadBoolean();

				long trialnum = br.ReadInt64();
				long cardnum = br.ReadInt64();

				RenewalDate = (trialnum == 0) ? DateTime.MinValue : DateTime.FromFileTimeUtc(trialnum);
				CardExpiry = (cardnum == 0) ? DateTime.MinValue : DateTime.FromFileTimeUtc(cardnum);

				// A block may end after the two dates; the names then stay null on a new object.
				if (ms.Position < ms.Length) ProductName = br.ReadString();
				if (ms.Position < ms.Length) CompanyName = br.ReadString();
			}
		}
	}
}
