using System;
using K4os.Compression.LZ4;

namespace BelleFen.Util.Compression.LZ4
{
	/// <summary>
	/// LZ4 block compression; the decoder is told the uncompressed length.
	/// </summary>
	public static class LZ4Codec
	{
		public static byte[] Encode( byte[] data, int offset, int length )
		{
			var target = new byte[K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize( length )];
			var encoded = K4os.Compression.LZ4.LZ4Codec.Encode( data, offset, length, target, 0, target.Length );
			Array.Resize( ref target, encoded );
			return target;
		}

		public static byte[] Decode( byte[] data, int offset, int length, int outputLength )
		{
			var target = new byte[outputLength];
			var decoded = K4os.Compression.LZ4.LZ4Codec.Decode( data, offset, length, target, 0, outputLength );
			if ( decoded != outputLength ) {
				throw new InvalidOperationException( "LZ4 data is corrupt." );
			}
			return target;
		}
	}
}
