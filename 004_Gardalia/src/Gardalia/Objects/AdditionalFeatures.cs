using System.Linq;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	/// <summary>
	/// 	This class is used to tell the server additional features our client software
	/// 	supports, so that it can operate in a different manner.
	/// </summary>
	public class AdditionalFeatures : ITransmittable
	{
		/// <summary>
		/// SetFeatures stays false after the parameterless constructor, so both flags are known to
		/// be unset.
		/// </summary>
		private bool _usecompression = false;
		private bool _setfeatures = false;
		private bool _encrypttransfers = false;
		
		public AdditionalFeatures()
		{
			
		}
		
		public AdditionalFeatures(bool useCompression, bool encryptTransfers)
		{
			_setfeatures = true;
			_usecompression = useCompression;
			_encrypttransfers = encryptTransfers;
		}
		
		public AdditionalFeatures(byte[] data)
		{
			this.Unpack(data);
		}

		public bool UseCompression
		{
			get { return _usecompression; }
			set { _usecompression = value; }
		}
		
		public bool EncryptTransfers
		{
			get { return _encrypttransfers; }
			set { _encrypttransfers = value; }
		}
		
		public bool SetFeatures
		{
			get { return _setfeatures; }
			set { _setfeatures = value; }
		}
		
		/// <summary>
		/// 	Turns the feature set into a serialized byte array
		/// </summary>
		/// <returns>
		/// 	The serialized byte array
		/// </returns>
		public byte[] Pack()
		{
			using (MemoryStream ms = new MemoryStream())
			using (BinaryWriter bw = new BinaryWriter(ms))
			{
				// Field order is the wire format: compression first, then encryption, and Unpack
				// reads them in this order.
				bw.Write(_usecompression);
				bw.Write(_encrypttransfers);
				
				return ms.ToArray();
			}
		}
		
		/// <summary>
		/// 	Takes a byte array and uses it to set the object in question
		/// </summary>
		/// <param name="data">
		/// 	The byte data to use for the object
		/// </param>
		public void Unpack(byte[] data)
		{
			// SetFeatures ends true only when both flags were present; a one-byte block leaves
			// encryption false and SetFeatures false.
			_setfeatures = true;

			using (MemoryStream ms = new MemoryStream(data))
			using (BinaryReader br = new BinaryReader(ms))
			{
				_usecompression = br.ReadBoolean();
				
				// don't assume this option is set
				if (ms.Position < ms.Length)
					_encrypttransfers = br.ReadBoolean();
				else
					_setfeatures = false;
			}
		}
	}
}
