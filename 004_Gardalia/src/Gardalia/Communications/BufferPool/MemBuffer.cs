using System;

namespace Gardalia.Communications.BufferPool
{
	/// <summary>
	/// A buffer lent by a pool; Dispose hands it back.
	/// </summary>
	public class MemBuffer : IDisposable
	{
		private readonly Action<MemBuffer> _release;
		private bool _inUse;

		internal MemBuffer(int size, Action<MemBuffer> release)
		{
			Buffer = new byte[size];
			_release = release;
		}

		public byte[] Buffer { get; private set; }

		internal bool InUse
		{
			get { return _inUse; }
			set { _inUse = value; }
		}

		public void Dispose()
		{
			if (_inUse)
				_release(this);
		}
	}
}
