using System;
using System.Collections.Generic;

namespace Gardalia.Common
{
    /// <summary>
    /// A FIFO queue with constant-time Contains; items must be unique because each one is a
    /// dictionary key.
    /// </summary>
    public class HashQueue<T> : System.Collections.ICollection, IEnumerable<T>
    {
        private readonly object _syncRoot = new object();
        private Dictionary<T, int> _lookuptable;
        private Queue<T> _values;

        /// <summary>
        /// Default constructor that initializes a HashQueue with a default capacity.
        /// </summary>
        public HashQueue()
            : this(8)
        {

        }

        /// <summary>
        /// Initializes a HashQueue object with a specific initial size
        /// </summary>
        /// <param name="defaultSize"></param>
        public HashQueue(int defaultSize)
        {
            _lookuptable = new Dictionary<T, int>(defaultSize);
            _values = new Queue<T>(defaultSize);
        }

        /// <summary>
        /// Adds the specified item to the HashQueue 
        /// Note: Duplicates are not permitted
        /// </summary>
        /// <param name="item"></param>
        public void Enqueue(T item)
        {
            lock (_syncRoot)
            {
                // Dictionary.Add throws ArgumentException on a duplicate, before the queue is
                // touched. The stored value is the position at enqueue time and is not updated
                // when items are dequeued.
                _lookuptable.Add(item, _values.Count);
                _values.Enqueue(item);
            }
        }

        /// <summary>
        /// Removes and returns the first item of the HashQueue
        /// </summary>
        public T Dequeue()
        {
            lock (_syncRoot)
            {
                // Throws InvalidOperationException when empty; the item also leaves the lookup so
                // it can be enqueued again.
                T item = _values.Dequeue();
                _lookuptable.Remove(item);
                return item;
            }
        }

        /// <summary>
        /// Check the first item without dequeueing it
        /// </summary>
        public T Peek()
        {
                // Takes no lock, unlike Dequeue.
                T item = _values.Peek();
              
                return item;
        }



        /// <summary>
        /// Clears the HashQueue of all objects
        /// </summary>
        public void Clear()
        {
            lock (_syncRoot)
            {
                _lookuptable.Clear();
                _values.Clear();
            }
        }

        /// <summary>
        /// Returns true if the given item exists in the HashQueue, false otherwise.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Contains(T item)
        {
            lock (_syncRoot)
            {
                return _lookuptable.ContainsKey(item);
            }
        }




        /// <summary>
        /// Copies the HashQueue out into an array
        /// </summary>
        /// <param name="array"></param>
        /// <param name="arrayIndex"></param>
        public void CopyTo(T[] array, int arrayIndex)
        {
            _values.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Allows the caller to enumerate the HashQueue
        /// </summary>
        /// <returns></returns>
        public IEnumerator<T> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        //Explicity defining this method should hopefully prevent boxing and performance concerns
        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return (System.Collections.IEnumerator)_values.GetEnumerator();
        }

        #endregion

        #region ICollection Members

        public void CopyTo(Array array, int index)
        {
            ((System.Collections.ICollection)_values).CopyTo(array, index);
        }

        /// <summary>
        /// Returns the total number of objects in the HashQueue
        /// </summary>
        public int Count
        {
            get
            {
                return _values.Count;
            }
        }


        public object SyncRoot
        {
            get { return _syncRoot; }
        }

        public bool IsSynchronized
        {
            // Reports false even though the members lock _syncRoot; callers that need atomic
            // multi-step work can lock SyncRoot themselves.
            get { return false /*Not thread safe*/; }
        }

        #endregion
    }
}
