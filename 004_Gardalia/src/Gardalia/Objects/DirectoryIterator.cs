/*
 * Abstract base for enumerating the DirectoryEntry items under a path that match a mask, with a
 * directories-only switch that subclasses can read. Subclasses supply the enumerator, and the
 * non-generic GetEnumerator forwards to it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Gardalia.Objects
{
    public abstract class DirectoryIterator : IEnumerable<DirectoryEntry>
    {
        protected string _mask;
        protected string _path;
        protected bool _directoriesOnly;
        protected readonly char[] _slash = { Path.DirectorySeparatorChar };

        public DirectoryIterator(string path, string mask)
        {
            // Trailing separators are removed, so "/data/" becomes "/data". A path made only of
            // separators becomes empty.
            _path = path.TrimEnd(_slash);
            _mask = mask;
        }

        public virtual bool DirectoriesOnly
        {
            get
            {
                return _directoriesOnly;
            }
            set
            {
                _directoriesOnly = value;
            }
        }

        public abstract IEnumerator<DirectoryEntry> GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
