using System;
using System.Threading;

namespace BelleFen.Util.Threading.Locks
{
	/// <summary>
	/// Holds a read lock for the life of a using block.
	/// </summary>
	public sealed class LockRead : IDisposable
	{
		private readonly ReaderWriterLockSlim m_lock;

		public LockRead( ReaderWriterLockSlim readerWriterLock )
		{
			m_lock = readerWriterLock;
			m_lock.EnterReadLock();
		}

		public void Dispose()
		{
			m_lock.ExitReadLock();
		}
	}

	/// <summary>
	/// Holds a write lock for the life of a using block.
	/// </summary>
	public sealed class LockWrite : IDisposable
	{
		private readonly ReaderWriterLockSlim m_lock;

		public LockWrite( ReaderWriterLockSlim readerWriterLock )
		{
			m_lock = readerWriterLock;
			m_lock.EnterWriteLock();
		}

		public void Dispose()
		{
			m_lock.ExitWriteLock();
		}
	}
}
