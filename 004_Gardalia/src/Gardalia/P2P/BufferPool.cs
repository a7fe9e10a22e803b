using System.Collections.Generic;
using System.Threading;
using Gardalia.Communications.BufferPool;

namespace Gardalia.P2P
{
	/// <summary>
	/// Lends fixed-size buffers: starts with `initial` of them, makes up to `maximum`, then makes
	/// callers wait until one is handed back.
	/// </summary>
	public class BufferPool
	{
		private readonly Stack<MemBuffer> _free = new Stack<MemBuffer>();
		private readonly int _maximum;
		private readonly int _size;
		private int _created;

		public BufferPool(int initial, int maximum, int size)
		{
			_maximum = maximum;
			_size = size;
			for (int i = 0; i < initial; i++)
				_free.Push(Create());
		}

		private MemBuffer Create()
		{
			_created++;
			return new MemBuffer(_size, Release);
		}

		public MemBuffer GetNextFreeBuffer()
		{
			lock (_free)
			{
				while (_free.Count == 0 && _created >= _maximum)
					Monitor.Wait(_free);
				MemBuffer buffer = _free.Count > 0 ? _free.Pop() : Create();
				buffer.InUse = true;
				return buffer;
			}
		}

		private void Release(MemBuffer buffer)
		{
			lock (_free)
			{
				buffer.InUse = false;
				_free.Push(buffer);
				Monitor.Pulse(_free);
			}
		}
	}
}
