using System;
using System.Collections.Generic;

namespace Gardalia.Common
{
    /// <summary>
    /// Provides similar functionality to a HashTable, it allows index based access, arbitrary ICollection based manipulation, and is generically typed. 
    /// </summary>
    public class HashList<T> : ICollection<T>
    {
        private readonly object _syncRoot = new object();
        private Dictionary<T, int> _lookuptable;
        /// <summary>
        /// Invariant: _lookuptable maps each item to its current index in _values, so items must be
        /// unique and hashable.
        /// </summary>
        private List<T> _values;
        /// <summary>
        /// Provides a mechanism to access a HashList object by index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public T this[int index]
        {
            get
            {
                lock (_syncRoot)
                {
                    return _values[index];
                }
            }
        }

        public T this[T item]
        {
            get
            {
                lock (_syncRoot)
                {
                    // Throws KeyNotFoundException when the item is absent; otherwise it returns
                    // the stored equal instance.
                    return _values[_lookuptable[item]];
                }
            }
        }

     
        /// <summary>
        /// Default constructor that initializes a HashList with a default capacity.
        /// </summary>
        public HashList()
            : this(8)
        {

        }

        public void RemoveRange(int from, int count)
        {
            lock (_syncRoot)
            {
                // Both structures are rebuilt from the kept items so the indexes stay contiguous;
                // removing items 2 and 3 of five keeps 0, 1 and 4 at new indexes 0, 1 and 2.
                List<T> newList = new List<T>();
                Dictionary<T, int> newLookUp = new Dictionary<T, int>();
                for (int i = 0; i < from; i++)
                {
                    int res = newList.Count;
                    newList.Add(_values[i]);
                    newLookUp.Add(_values[i], res);

                    
                }
                // If from + count passes the end, nothing after from is kept and no exception is
                // thrown.
                for (int j = from + count; j < _values.Count; j++)
                {
                    int res = newList.Count;
                    newList.Add(_values[j]);
                    newLookUp.Add(_values[j], res);
                }

                _values = newList;
                _lookuptable = newLookUp;
            }
        }

        public int RemoveAll(Predicate<T> match)
        {
            int ret;
            lock (_syncRoot)
            {
                ret = _values.RemoveAll(match);
                // Every index may shift after RemoveAll, so the whole lookup is rebuilt rather
                // than patched.
                _lookuptable = new Dictionary<T, int>(_values.Count);
                for (int i = 0; i < _values.Count; i++)
                {
                    _lookuptable.Add(_values[i], i);
                }
            }
            return ret;
        }



        /// <summary>
        /// Initializes a HashList object with a specific initial size
        /// </summary>
        /// <param name="defaultSize"></param>
        public HashList(int defaultSize)
        {
            _lookuptable = new Dictionary<T, int>(defaultSize);
            _values = new List<T>(defaultSize);
        }

        /// <summary>
        /// Adds the specified item to the HashList 
        /// Note: Duplicates are not permitted
        /// </summary>
        /// <param name="item"></param>
        public void Add(T item)
        {
            lock (_syncRoot)
            {
                // The check keeps the item-to-index map one to one; a duplicate throws before
                // either structure changes.
                if (_lookuptable.ContainsKey(item)) //Prevent duplicates
                    throw new ArgumentException("Item already in collection");

                _lookuptable.Add(item, _values.Count);
                _values.Add(item);
            }
        }


        /// <summary>
        /// Clears the HashList of all objects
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
        /// Returns true if the given item exists in the HashList, false otherwise.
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
        /// Returns the current index of a given item in the HashList
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public int IndexOf(T item)
        {
            lock (_syncRoot)
            {
                // Constant-time lookup, but it throws KeyNotFoundException for an absent item
                // instead of returning -1.
                return _lookuptable[item];
            }
        }

        /// <summary>
        /// Gets/Sets the capacity of the HashList
        /// </summary>
        public int Capacity
        {
            get
            {
                lock (_syncRoot)
                {
                    return _values.Capacity;
                }
            }
            set
            {
                lock (_syncRoot)
                {
                    // Only the list capacity changes; the dictionary keeps its own size.
                    _values.Capacity = value;
                }
            }
        }

        /// <summary>
        /// Copies the HashList out into an array
        /// </summary>
        /// <param name="array"></param>
        /// <param name="arrayIndex"></param>
        public void CopyTo(T[] array, int arrayIndex)
        {
            // Reads the list under the lock.
            lock (_syncRoot)
            {
                _values.CopyTo(array, arrayIndex);
            }
        }

        /// <summary>
        /// Returns the total number of objects in the HashList
        /// </summary>
        public int Count
        {
            get
            {
                return _values.Count;
            }
        }

        /// <summary>
        /// Returns true if read only, otherwise false. HashList does provide a writable collection
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Inserts the given item into the HashList at a given location
        /// </summary>
        /// <param name="index"></param>
        /// <param name="item"></param>
        public void Insert(int index, T item)
        {
            lock (_syncRoot)
            {
                // Every item from index onward moves up one, so their lookup entries are
                // rewritten. As in Add, a duplicate throws before either structure changes.
                if (_lookuptable.ContainsKey(item)) //Prevent duplicates
                    throw new ArgumentException("Item already in collection");

                _values.Insert(index, item);
                for (int i = index; i < _values.Count; i++)
                {
                    _lookuptable[_values[i]] = i;
                }
            }
        }

        /// <summary>
        /// Removes a given item from the HashList
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Remove(T item)
        {
            lock (_syncRoot)
            {
                int index = (_lookuptable.ContainsKey(item) ? _lookuptable[item] : -1);

                if (index == -1)
                    return false;

                // The item is removed from both structures, then later items are renumbered down
                // by one so lookups stay correct.
                _values.RemoveAt(index);
                _lookuptable.Remove(item);
                for (int i = index; i < _values.Count; i++)
                {
                    _lookuptable[_values[i]] = i;
                }

                return true;
            }
        }

        /// <summary>
        /// Allows the caller to enumerate the HashList
        /// </summary>
        /// <returns></returns>
        public IEnumerator<T> GetEnumerator()
        {
            // Enumerates the live list without the lock, so a change during enumeration makes the
            // enumerator throw.
            return _values.GetEnumerator();
        }

        //Explicity defining this method should hopefully prevent boxing and performance concerns

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return (System.Collections.IEnumerator)_values.GetEnumerator();
        }

        #endregion
    }
}
