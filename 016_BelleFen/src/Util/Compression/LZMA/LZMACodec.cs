using System;

namespace BelleFen.Util.Compression.LZMA
{
	/// <summary>
	/// LZMA has no codec on this platform (no package serves one); the Zander client never
	/// negotiates it (it tries LZ4, then GZip), so both directions refuse.
	/// </summary>
	public static class LZMACodec
	{
		public static byte[] Encode( byte[] data, int offset, int length )
		{
			throw new NotSupportedException( "LZMA compression is not available." );
		}

		public static byte[] Decode( byte[] data, int offset, int length )
		{
			throw new NotSupportedException( "LZMA compression is not available." );
		}
	}
}
