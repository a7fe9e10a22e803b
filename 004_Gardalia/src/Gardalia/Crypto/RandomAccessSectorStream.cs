using System.IO;

namespace Gardalia.Crypto
{
	/// <summary>
	/// A stream that reads and writes whole sectors of SectorSize bytes.
	/// </summary>
	public abstract class RandomAccessSectorStream : Stream
	{
		public abstract int SectorSize { get; }
	}
}
