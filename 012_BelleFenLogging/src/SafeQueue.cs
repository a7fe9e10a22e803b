/*
 * Keeps a first-in, first-out list shared across threads, and every access takes one reader-writer
 * lock. Besides the plain dequeue from the front, it can remove the first item matching a
 * predicate, which lets Log take a group's items ahead of older ones. A null return from either
 * dequeue means nothing suitable was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelleFen.Util.Threading.Locks;

namespace BelleFen.Logging
{
    internal class SafeQueue<T> where T : class
    {
        private readonly ReaderWriterLockSlim m_locker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private readonly List<T> m_queue = new List<T>();

        public bool IsEmpty
        {
            get
            {
                using (new LockRead(m_locker))
                {
                    return !m_queue.Any();
                }
            }
        }

        public int Count
        {
            get
            {
                using (new LockRead(m_locker))
                {
                    return m_queue.Count;
                }
            }
        }

        public bool HasItem(Func<T, bool> predicate)
        {
            using (new LockRead(m_locker))
            {
                return m_queue.Any(predicate);
            }
        }

        public void Enqueue(T item)
        {
            using (new LockWrite(m_locker))
            {
                m_queue.Add(item);
            }
        }

        public T Dequeue()
        {
            using (new LockWrite(m_locker))
            {
                var item = m_queue.FirstOrDefault();
                // Remove deletes the first equal item; log items compare by GUID, so this is the
                // one just found.
                if (item != null) m_queue.Remove(item);
                return item;
            }
        }

        public T Dequeue(Func<T, bool> predicate)
        {
            using (new LockWrite(m_locker))
            {
                // Items before the match stay in place and keep their order.
                var item = m_queue.FirstOrDefault(predicate);
                if (item != null) m_queue.Remove(item);
                return item;
            }
        }
    }
}
