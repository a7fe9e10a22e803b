using System;

namespace BelleFen.Util.Compression.Snappy
{
	/// <summary>
	/// Snappy block compression.
	/// </summary>
	public static class Snappy
	{
		public static byte[] Compress( byte[] data, int offset, int length )
		{
			return Snappier.Snappy.CompressToArray( new ReadOnlySpan<byte>( data, offset, length ) );
		}

		public static byte[] Decompress( byte[] data, int offset, int length )
		{
			return Snappier.Snappy.DecompressToArray( new ReadOnlySpan<byte>( data, offset, length ) );
		}
	}
}
