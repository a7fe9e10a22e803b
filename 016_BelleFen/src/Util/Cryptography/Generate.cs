using System.Security.Cryptography;

namespace BelleFen.Util.Cryptography
{
	/// <summary>
	/// Random data.
	/// </summary>
	public static class Generate
	{
		public static byte[] RandomSeedBytes( int length )
		{
			return RandomNumberGenerator.GetBytes( length );
		}
	}
}
