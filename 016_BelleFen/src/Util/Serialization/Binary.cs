using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace BelleFen.Util.Serialization
{
	/// <summary>
	/// BinaryFormatter serialization; the host must allow it (EnableUnsafeBinaryFormatterSerialization).
	/// </summary>
	public static class Binary
	{
		public static byte[] Serialize( object value )
		{
			using ( var stream = new MemoryStream() ) {
				new BinaryFormatter().Serialize( stream, value );
				return stream.ToArray();
			}
		}

		/// <summary>
		/// Reads length bytes from offset; a length of 0 means the rest of the array.
		/// </summary>
		public static T Deserialize<T>( byte[] data, int offset, int length )
		{
			if ( length == 0 ) {
				length = data.Length - offset;
			}
			using ( var stream = new MemoryStream( data, offset, length, false ) ) {
				return (T)new BinaryFormatter().Deserialize( stream );
			}
		}
	}
}
