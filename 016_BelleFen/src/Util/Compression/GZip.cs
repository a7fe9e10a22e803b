using System;
using System.IO;
using System.IO.Compression;

namespace BelleFen.Util.Compression
{
	/// <summary>
	/// GZip over byte arrays.
	/// </summary>
	public static class GZip
	{
		public static byte[] Compress( byte[] data, int offset, int length )
		{
			using ( var output = new MemoryStream() ) {
				using ( var gzip = new GZipStream( output, CompressionLevel.Optimal, true ) ) {
					gzip.Write( data, offset, length );
				}
				return output.ToArray();
			}
		}

		public static void Compress( byte[] data, int offset, int length, ref byte[] output )
		{
			output = Compress( data, offset, length );
		}

		/// <summary>
		/// Throws InvalidDataException when the data is not GZip.
		/// </summary>
		public static byte[] Decompress( byte[] data, int offset, int length )
		{
			using ( var input = new MemoryStream( data, offset, length, false ) )
			using ( var gzip = new GZipStream( input, CompressionMode.Decompress ) )
			using ( var output = new MemoryStream() ) {
				gzip.CopyTo( output );
				return output.ToArray();
			}
		}

		/// <summary>
		/// Decompresses into output when the data starts with the GZip magic and is sound; other
		/// data is left where it is and false is returned, so plain data passes through.
		/// </summary>
		public static bool Decompress( byte[] data, int offset, int length, ref byte[] output )
		{
			if ( data == null || length < 18 || data[offset] != 0x1F || data[offset + 1] != 0x8B ) {
				return false;
			}
			try {
				// A stream cut before its trailer decompresses in part: the trailer's CRC-32 and size must match.
				var decompressed = Decompress( data, offset, length );
				if ( BitConverter.ToUInt32( data, offset + length - 8 ) != BelleFen.Util.Cryptography.Crc32.Compute( decompressed ) || BitConverter.ToUInt32( data, offset + length - 4 ) != (uint)decompressed.Length ) {
					return false;
				}
				output = decompressed;
				return true;
			}
			catch ( InvalidDataException ) {
				return false;
			}
		}
	}
}
