using System.IO;

namespace BelleFen.Util.Cryptography
{
	/// <summary>
	/// The IEEE CRC-32 checksum.
	/// </summary>
	public static class Crc32
	{
		public static uint Compute( byte[] data )
		{
			return System.IO.Hashing.Crc32.HashToUInt32( data );
		}

		/// <summary>
		/// Checksums the whole stream, from its start.
		/// </summary>
		public static uint Compute( Stream stream )
		{
			stream.Seek( 0, SeekOrigin.Begin );
			var crc = new System.IO.Hashing.Crc32();
			crc.Append( stream );
			return crc.GetCurrentHashAsUInt32();
		}
	}
}
