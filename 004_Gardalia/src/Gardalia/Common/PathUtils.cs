using System;
using System.Collections;
using System.IO;

namespace Gardalia.Common
{
    public class PathUtils
    {
        public static string ROOTCHAR = new String(Path.DirectorySeparatorChar, 1);

        public PathUtils() { }

        /// <summary>
        /// Indicates if s1 starts with s2, ignoring case
        /// </summary>
        public static bool StartsWith(string s1, string s2)
        {
            // Guards the length-bounded compare below; a shorter s1 can never start with s2.
            if (s1.Length < s2.Length)
                return false;

            return string.Compare(s2, 0, s1, 0, s2.Length, true) == 0;
        }

        /// <summary>
        /// Indicates if the two paths are equal (the same)
        /// </summary>
        public static bool PathsAreEqual(string path1, string path2)
        {
            // Remove the ending separators, if any, because
            // they won't change the meaning of these paths
            path1 = path1.EndsWith(ROOTCHAR) ? path1.TrimEnd(Path.DirectorySeparatorChar) : path1;
            // TrimEnd strips every trailing separator, so a path made only of separators becomes
            // empty.
            path2 = path2.EndsWith(ROOTCHAR) ? path2.TrimEnd(Path.DirectorySeparatorChar) : path2;

            // The length check is a quick reject before the case-insensitive ordinal compare.
            return path1.Length == path2.Length && string.Compare(path1, path2,
                StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Indicates if path1 is inside the same path or a sub-path of path2
        /// </summary>
        public static bool IsWithinPath(string path1, string path2)
        {
            // path1 is the candidate and path2 the container.
            return IsSubPathOrSelf(path2, path1);
        }

        /// <summary>
        /// Indicates if subPath is really a sub-path of superPath. Root paths (i.e. ending with
        /// '\') are treated specially. Same paths won't match
        /// </summary>
        public static bool IsSubPath(string superPath, string subPath)
        {
            // Requires a separator right after the prefix, so a path like ".../data2" is not under
            // ".../data". Equal lengths are rejected, so a path is never a sub-path of itself.
            return superPath != null && subPath != null && subPath.Length != superPath.Length &&
                subPath.Length > superPath.Length && subPath[superPath.Length] ==
                    Path.DirectorySeparatorChar && string.Compare(subPath, 0, superPath, 0,
                    superPath.Length, true) == 0;
        }

        /// <summary>
        /// Indicates if subPath is the same path or really a sub-path of
        /// superPath. Root paths (i.e. ending with '\') are treated specially
        /// </summary>
        public static bool IsSubPathOrSelf(string superPath, string subPath)
        {
            if (string.IsNullOrEmpty(superPath) || string.IsNullOrEmpty(subPath))
            {
                return false;
            }
            // Equal lengths can only be the same path, compared case-insensitively.
            if (subPath.Length == superPath.Length)
            {
                return string.Compare(subPath, superPath, StringComparison.OrdinalIgnoreCase) == 0;
            }
            // A superPath ending in a separator needs a second separator at that position, so it
            // matches almost nothing.
            return subPath.Length > superPath.Length && subPath[superPath.Length] ==
                Path.DirectorySeparatorChar && string.Compare(subPath, 0, superPath, 0,
                superPath.Length, true) == 0;
        }

        /// <summary>
        /// Indicates if the two paths are one and the same, or if one is a subpath of
        /// the other, so they are "intersecting" each other
        /// </summary>
        public static bool AreIntersectingPaths(string path1, string path2)
        {
            // Covers both directions: path2 under or equal to path1, or path1 strictly under
            // path2.
            return IsSubPathOrSelf(path1, path2) ||
                IsSubPath(path2, path1);
        }
    }

    /// <summary>
    /// A class with really nice performance when searching for existance of paths in a
    /// large list of paths
    /// </summary>
    public class PathCollection : IEnumerable
    {
        /// <summary>
        /// Invariant: sorted case-insensitively (invariant culture), with trailing separators
        /// trimmed and no duplicates. Every binary search and the super/sub path scans depend on
        /// this.
        /// </summary>
        private readonly ArrayList _paths = new ArrayList();
        private static readonly char[] _slash = { Path.DirectorySeparatorChar };

        public PathCollection() 
        { 
        }

        public PathCollection Clone()
        {
            PathCollection newPathCollection = new PathCollection();
            // Shallow copy; the strings are shared, and the order is kept because the source is
            // already sorted.
            newPathCollection._paths.AddRange(_paths);
            return newPathCollection;
        }

        public bool Add(string path)
        {
            // Trimming makes "a\" and "a" the same entry; a path of only separators is stored as
            // an empty string.
            path = path.TrimEnd(_slash);

            int ix = _paths.BinarySearch(path, CaseInsensitiveComparer.DefaultInvariant);

            if (ix >= 0)
                return false;

            // The BinarySearch is really smart! If the string was not
            // found, not only is it nice enough to say it wasn't there,
            // but it also points to the index to insert at, inverted (~)

            int ins = ~ix;

            // Inserting at the complement of the search result keeps the list sorted, for example
            // ix = -3 inserts at 2.
            _paths.Insert(ins, path);

            return true;
        }

        public bool Remove(string path)
        {
            path = path.TrimEnd(_slash);

            int ix = _paths.BinarySearch(path, CaseInsensitiveComparer.DefaultInvariant);

            if (ix >= 0)
            {
                _paths.RemoveAt(ix);
                return true;
            }

            return false;
        }

        public PathSearchResult Find(string path)
        {
            path = path.TrimEnd(_slash);

            int searchResult = _paths.BinarySearch(path, CaseInsensitiveComparer.DefaultInvariant);

            // The result holds a reference to the live list, so later Add or Remove calls make it
            // stale.
            return new PathSearchResult(path, _paths, searchResult);
        }

        public bool PathExists(string path)
        {
            path = path.TrimEnd(_slash);

            int searchResult = _paths.BinarySearch(path, CaseInsensitiveComparer.DefaultInvariant);

            return searchResult >= 0;
        }

        public void AddRange(IEnumerable other)
        {
            foreach (string path in other)
                Add(path);
        }

        public void Clear()
        {
            _paths.Clear();
        }

        public ICollection Paths
        {
            get
            {
                return _paths;
            }
        }

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return _paths.GetEnumerator();
        }

        #endregion

        public override bool Equals(object obj)
        {
            PathCollection other = obj as PathCollection;
            if (other != null)
            {
                if (_paths.Count == other._paths.Count)
                {
                    for (int i = 0; i < _paths.Count; i++)
                    {
                        // Compares strings by value and case-sensitively, even though the
                        // collection itself ignores case.
                        if (!string.Equals((string)_paths[i], (string)other._paths[i]))
                            return false;
                    }
                    return true;
                }
                return false;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Combines the stored strings, so two collections that are Equals have equal hash
            // codes.
            int hash = 17;
            foreach (string path in _paths)
                hash = unchecked(hash * 31 + path.GetHashCode());
            return hash;
        }
    }

    /// <summary>
    /// Super-paths sort before the search position and sub-paths directly after it, so both lookups
    /// scan outward from FindPoint.
    /// </summary>
    public struct PathSearchResult
    {
        private string _searchPath;
        private ArrayList _allPaths;
        private int _searchResult;

        internal PathSearchResult(string searchPath, ArrayList allPaths, int searchResult)
        {
            _searchPath = searchPath;
            _allPaths = allPaths;
            _searchResult = searchResult;
        }

        public bool IsExactMatch
        {
            get
            {
                return _searchResult >= 0;
            }
        }

        public ICollection SuperPaths
        {
            get
            {
                ICollection superPaths = FindSuperPaths(false, true);

                return superPaths;
            }
        }

        public string FirstSuperPath
        {
            get
            {
                foreach (string superPath in FindSuperPaths(true, false))
                    return superPath;

                return null;
            }
        }

        public ICollection SubPaths
        {
            get
            {
                ICollection subPaths = FindSubPaths(false, true);

                return subPaths;
            }
        }

        public string FirstSubPath
        {
            get
            {
                foreach (string subPath in FindSubPaths(true, false))
                    return subPath;

                return null;
            }
        }

        public string FindSelfOrFirstSubPath()
        {
            foreach (string path in FindSubPaths(true, true))
                return path;

            return null;
        }

        public string FindSelfOrFirstSuperPath()
        {
            foreach (string path in FindSuperPaths(true, true))
                return path;

            return null;
        }

        private ICollection FindSuperPaths(bool stopAtFirst, bool includeSelf)
        {
            ArrayList pathsFound = new ArrayList();

            // An empty search path yields no super-paths, and the guard keeps _searchPath[0] from
            // throwing.
            if (_searchPath.Length > 0)
            {
                if (includeSelf && IsExactMatch)
                    pathsFound.Add(_searchPath);

                char firstChar = char.ToLower(_searchPath[0]);

                // Scans backwards only while the first letter matches, case-insensitively; a
                // super-path shares the first character, so the scan can stop at a change.
                for (int i = FindPoint - 1; i >= 0; i--)
                {
                    string folder = (string)_allPaths[i];

                    // An empty stored path, which can occur when a root-only path was added,
                    // also ends the scan.
                    if (folder.Length == 0 || char.ToLower(folder[0]) != firstChar)
                        break;

                    if (PathUtils.IsSubPathOrSelf(folder, _searchPath))
                    {
                        pathsFound.Add(folder);

                        if (stopAtFirst)
                            break;
                    }
                }
            }

            return pathsFound;
        }

        private ICollection FindSubPaths(bool stopAtFirst, bool includeSelf)
        {
            ArrayList pathsFound = new ArrayList();

            int start = FindPoint;
            // On an exact match, FindPoint is the match itself, so it is skipped when self is
            // excluded.
            if (!includeSelf && IsExactMatch)
                start++;

            for (int i = start; i < _allPaths.Count; i++)
            {
                string folder = (string)_allPaths[i];

                if (PathUtils.IsSubPathOrSelf(_searchPath, folder))
                {
                    pathsFound.Add(folder);

                    if (stopAtFirst)
                        break;
                }
                else if (!PathUtils.StartsWith(folder, _searchPath))
                {
                    // Entries with the search path as a prefix are contiguous after it in the
                    // sort order, so the first entry without that prefix ends the scan.
                    break;
                }
            }

            return pathsFound;
        }

        private int FindPoint
        {
            get
            {
                // A miss gives the complemented insertion point, which is where the path would sit
                // in the list.
                int point = IsExactMatch ? _searchResult : ~_searchResult;

                return point;
            }
        }
    }
}
