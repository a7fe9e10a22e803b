using System;
using System.Text;

namespace Gardalia.Crypto
{
	/// <summary>
	/// SHA-256 whose running state can be saved (GetContext) and restored (SetContext), so a hash
	/// can resume where an interrupted transfer stopped. FinishSHA256 gives lower-case hex.
	/// </summary>
	public class HashCalculator
	{
		private static readonly uint[] K = {
			0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
			0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
			0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
			0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
			0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
			0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
			0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
			0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2 };

		private readonly uint[] _h = new uint[8];
		private readonly byte[] _block = new byte[64];
		private int _blockLength;
		private ulong _totalLength;
		private readonly uint[] _w = new uint[64];

		public HashCalculator()
		{
			StartSHA256();
		}

		public void StartSHA256()
		{
			_h[0] = 0x6a09e667; _h[1] = 0xbb67ae85; _h[2] = 0x3c6ef372; _h[3] = 0xa54ff53a;
			_h[4] = 0x510e527f; _h[5] = 0x9b05688c; _h[6] = 0x1f83d9ab; _h[7] = 0x5be0cd19;
			_blockLength = 0;
			_totalLength = 0;
		}

		public void UpdateSHA256(byte[] data)
		{
			UpdateSHA256(data, 0, data.Length);
		}

		public void UpdateSHA256(byte[] data, int offset, int count)
		{
			_totalLength += (ulong)count;
			while (count > 0)
			{
				int n = Math.Min(64 - _blockLength, count);
				Buffer.BlockCopy(data, offset, _block, _blockLength, n);
				_blockLength += n;
				offset += n;
				count -= n;
				if (_blockLength == 64)
				{
					Compress(_block, 0);
					_blockLength = 0;
				}
			}
		}

		public string FinishSHA256()
		{
			ulong bits = _totalLength * 8;
			byte[] pad = new byte[(_blockLength < 56 ? 56 : 120) - _blockLength + 8];
			pad[0] = 0x80;
			for (int i = 0; i < 8; i++)
				pad[pad.Length - 1 - i] = (byte)(bits >> (8 * i));
			ulong total = _totalLength;
			UpdateSHA256(pad, 0, pad.Length);
			_totalLength = total;
			StringBuilder sb = new StringBuilder(64);
			foreach (uint v in _h)
				sb.Append(v.ToString("x8"));
			return sb.ToString();
		}

		/// <summary>
		/// The state: 8 words, total length, buffered bytes.
		/// </summary>
		public byte[] GetContext()
		{
			byte[] ctx = new byte[32 + 8 + 4 + 64];
			for (int i = 0; i < 8; i++)
				BitConverter.GetBytes(_h[i]).CopyTo(ctx, i * 4);
			BitConverter.GetBytes(_totalLength).CopyTo(ctx, 32);
			BitConverter.GetBytes(_blockLength).CopyTo(ctx, 40);
			Buffer.BlockCopy(_block, 0, ctx, 44, 64);
			return ctx;
		}

		public void SetContext(byte[] ctx)
		{
			for (int i = 0; i < 8; i++)
				_h[i] = BitConverter.ToUInt32(ctx, i * 4);
			_totalLength = BitConverter.ToUInt64(ctx, 32);
			_blockLength = BitConverter.ToInt32(ctx, 40);
			Buffer.BlockCopy(ctx, 44, _block, 0, 64);
		}

		private static uint Rotr(uint x, int n)
		{
			return (x >> n) | (x << (32 - n));
		}

		private void Compress(byte[] data, int offset)
		{
			for (int i = 0; i < 16; i++)
				_w[i] = (uint)(data[offset + i * 4] << 24 | data[offset + i * 4 + 1] << 16 | data[offset + i * 4 + 2] << 8 | data[offset + i * 4 + 3]);
			for (int i = 16; i < 64; i++)
			{
				uint s0 = Rotr(_w[i - 15], 7) ^ Rotr(_w[i - 15], 18) ^ (_w[i - 15] >> 3);
				uint s1 = Rotr(_w[i - 2], 17) ^ Rotr(_w[i - 2], 19) ^ (_w[i - 2] >> 10);
				_w[i] = _w[i - 16] + s0 + _w[i - 7] + s1;
			}
			uint a = _h[0], b = _h[1], c = _h[2], d = _h[3], e = _h[4], f = _h[5], g = _h[6], h = _h[7];
			for (int i = 0; i < 64; i++)
			{
				uint t1 = h + (Rotr(e, 6) ^ Rotr(e, 11) ^ Rotr(e, 25)) + ((e & f) ^ (~e & g)) + K[i] + _w[i];
				uint t2 = (Rotr(a, 2) ^ Rotr(a, 13) ^ Rotr(a, 22)) + ((a & b) ^ (a & c) ^ (b & c));
				h = g; g = f; f = e; e = d + t1; d = c; c = b; b = a; a = t1 + t2;
			}
			_h[0] += a; _h[1] += b; _h[2] += c; _h[3] += d; _h[4] += e; _h[5] += f; _h[6] += g; _h[7] += h;
		}
	}
}
