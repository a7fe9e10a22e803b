/*
 * Holds a file's per-block checksums together with the block length and the offset recorded with
 * the last block, and serialises them for transmission. UpdateBlocks appends one checksum per
 * block, in order.
 */
using System;
using System.IO;
using System.Collections;
using System.Security.Cryptography;
using Gardalia.Interfaces;

namespace Gardalia.Objects.Security
{
	public class SignaturePairs : ITransmittable
	{
    private long _blocklength = 524288;
			//block length is 512k
		private ArrayList _blocks = new ArrayList();
		private long _finaloffset = 0;

		/// <summary>
		/// Construct an empty set of signatures with a given block length
		/// </summary>
		public SignaturePairs(long blocklength)
		{
			_blocklength = blocklength;
		}

		public SignaturePairs(byte[] data)
		{
			Unpack(data);
		}

		#region "Properties"

		public long BlockLength
		{
			get
			{
				return _blocklength;
			}
      set
      {
        _blocklength = value;
      }
		}

		public ArrayList Blocks
		{
			get
			{
				return _blocks;
			}
		}

		public long FinalOffset
		{
			get
			{
				return _finaloffset;
			}
      set
      {
        _finaloffset = value;
      }
		}

		#endregion

		public void UpdateBlocks(uint checksum, long offset)
		{
			// The offset replaces the previous one rather than adding to it, so FinalOffset is
			// always the value passed with the latest block.
			_blocks.Add(checksum);
			_finaloffset = offset;
		}

		#region ITransmittable

		/// <summary>
		/// Layout is the Int64 block length, the Int64 final offset, an Int32 count, then one
		/// UInt32 per checksum: 8+8+4+3*4 = 32 bytes for three blocks. Every entry in Blocks must
		/// be a uint, or the foreach cast throws.
		/// </summary>
		public byte[] Pack()
		{
			using (MemoryStream buffer = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(buffer))
				{
					writer.Write(_blocklength);
					writer.Write(_finaloffset);

					writer.Write(_blocks.Count);
					foreach (uint checksum in _blocks)
						writer.Write(checksum);

					writer.Close();
				}
				return buffer.ToArray();
			}
		}

		public void Unpack(byte[] data)
		{
			using (MemoryStream buffer = new MemoryStream(data))
			{
				using (BinaryReader reader = new BinaryReader(buffer))
				{
					_blocklength = reader.ReadInt64();
					_finaloffset = reader.ReadInt64();

					int numblocks = reader.ReadInt32();

					// Appends to the existing list without clearing it; through the byte[]
					// constructor the list starts empty.
					for (int i = 0; i < numblocks; i++)
						_blocks.Add(reader.ReadUInt32());

					reader.Close();
				}
			}
		}

		#endregion
	}
}
