namespace Gardalia.Crypto
{
	/// <summary>
	/// CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320) computed in pieces: start with
	/// ChecksumStart, feed blocks through GetCrcValue, finish with GetFinalChecksum.
	/// </summary>
	public static class Crc32Calc
	{
		private static readonly uint[] _table = BuildTable();

		private static uint[] BuildTable()
		{
			uint[] table = new uint[256];
			for (uint i = 0; i < 256; i++)
			{
				uint c = i;
				for (int k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
				table[i] = c;
			}
			return table;
		}

		public static uint ChecksumStart()
		{
			return 0xFFFFFFFFu;
		}

		/// <summary>
		/// Adds count bytes of buffer, from offset, to a running value.
		/// </summary>
		public static uint GetCrcValue(uint crc, uint offset, byte[] buffer, uint count)
		{
			uint end = offset + count;
			for (uint i = offset; i < end; i++)
				crc = _table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
			return crc;
		}

		public static uint GetFinalChecksum(uint crc)
		{
			return crc ^ 0xFFFFFFFFu;
		}
	}
}
