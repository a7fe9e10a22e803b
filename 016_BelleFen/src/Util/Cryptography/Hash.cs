using System;
using System.IO;
using System.Security.Cryptography;

namespace BelleFen.Util.Cryptography
{
	public enum HashType
	{
		MD5
	}

	/// <summary>
	/// Hashes given as lower-case hexadecimal text.
	/// </summary>
	public static class Hash
	{
		public static string Compute( byte[] data, HashType hashType )
		{
			using ( var algorithm = Create( hashType ) ) {
				return Convert.ToHexStringLower( algorithm.ComputeHash( data ) );
			}
		}

		/// <summary>
		/// Hashes the whole stream, from its start.
		/// </summary>
		public static string Compute( Stream stream, HashType hashType )
		{
			stream.Seek( 0, SeekOrigin.Begin );
			using ( var algorithm = Create( hashType ) ) {
				return Convert.ToHexStringLower( algorithm.ComputeHash( stream ) );
			}
		}

		private static HashAlgorithm Create( HashType hashType )
		{
			switch ( hashType ) {
				case HashType.MD5: return MD5.Create();
			}
			throw new ArgumentOutOfRangeException( "hashType" );
		}
	}
}
