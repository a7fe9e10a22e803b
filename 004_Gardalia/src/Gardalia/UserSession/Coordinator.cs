using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;

using Gardalia.Objects;
using Gardalia.Interfaces;
using Gardalia.Interfaces.Protocol.Global;

using Gardalia.Common;

namespace Gardalia.UserSession
{
	public class Coordinator : ICoordinator, ILogName
	{
		#region Private fields

		private readonly Hashtable _inUseIds;
		private readonly Hashtable _inUsePaths;

		private bool _allInterrupted = false;

		#endregion

		#region Constructor

		public Coordinator()
		{
			 // Keys compare without case under the current culture, so "C:\A" and "c:\a" are the
			 // same entry.
			 _inUseIds = Hashtable.Synchronized(new Hashtable(CaseInsensitiveHashCodeProvider.Default, StringComparer.CurrentCultureIgnoreCase));
			 _inUsePaths = Hashtable.Synchronized(new Hashtable(CaseInsensitiveHashCodeProvider.Default, StringComparer.CurrentCultureIgnoreCase));
		}

		#endregion

		#region Public properties
		
		public string LogName { get { return "Coordinator"; } }

		#endregion

		#region Public methods

		public event Action<string> OnLogEvent;
		
		public bool AllInterrupted
		{
			get
			{
				return _allInterrupted;
			}
		}

		public void MarkInUseId(string id)
		{
			_inUseIds[id] = 1;
		}

		public bool IsIdInUse(string id)
		{
			if (id == null)
			{
				return false;
			}

			if (_inUseIds.ContainsKey(id))
			{
				if (OnLogEvent != null)
				{
					OnLogEvent(String.Format("Id {0} was marked in use at {1}", id, _inUseIds[id]));
				}
			}

			return _inUseIds.ContainsKey(id);
		}

		public void UnmarkInUseId(string id)
		{
			if (id.IsNullOrEmpty())
			{
				return;
			}

			_inUseIds.Remove(id);
		}

		public IPathLock CreateEmptyReaderLock()
		{
			// An empty path gives a reader lock that is never stored in the table.
			return new ReaderPathLock(this, "");
		}

		public IPathLock LockPathForReading(string path)
		{
			var readerPathLock = null as ReaderPathLock;

			lock (_inUsePaths.SyncRoot)
			{
			var pathMatch = WhereIsPathInUse(path);

			if (pathMatch.matchType != PathMatch.MatchType.None)
			{
				readerPathLock = pathMatch.pathLock as ReaderPathLock;

				// A writer holds an overlapping path, so the reader gets a lock that is
				// interrupted before it starts and is never stored.
				if (readerPathLock == null)
				{
					readerPathLock = new ReaderPathLock(this, path);
					readerPathLock.Interrupt();
					return readerPathLock;
				}
				
				// The stored key has to follow the lock's new path, or a later removal by Path
				// would leave a stale entry. A child's lock under this path widens to it; a
				// parent's lock already covers this path and is used as it is.
				if (pathMatch.matchType == PathMatch.MatchType.Ancestor)
				{
					//this path covers the existing child path too
					//so widen it and deactive it once this path lock is finished
					_inUsePaths.Remove(readerPathLock.Path);
					readerPathLock.ChangePath(path);
					_inUsePaths.Add(path, readerPathLock);
				}
			}
			else
			{
				readerPathLock = new ReaderPathLock(this, path);

				_inUsePaths.Add(path, readerPathLock);
			}
			}

			readerPathLock.Begin();
			return readerPathLock;
		}

		public IPathLock LockPathForWriting(string path)
		{
			IPathLock pathLock = LockPathForWriting(path, 0);

			return pathLock;
		}

		public IPathLock LockPathForWriting(string path, int timeoutInMilliseconds)
		{
			IPathLock foundPathLock = null;
            
			var pathMatch = WhereIsPathInUse(path);

			if (pathMatch.matchType != PathMatch.MatchType.None)
			{
				foundPathLock = pathMatch.pathLock;
                
				var foundReaderPathLock = foundPathLock as ReaderPathLock;

				if (foundReaderPathLock != null)
				{
					//only writing locks use the timeout currently
                    if (timeoutInMilliseconds > 0)
                    {
                        foundReaderPathLock.ActivityTimeout = timeoutInMilliseconds;
                    }

					//the reason we might not be able to write this path is because it's currently being read
					//the read might be abortable, in which case we want to abort it (interrupt it) so we can write to it
					//so let's try to interrupt it
					if (!foundReaderPathLock.InterruptBlocking())
					{
						// The reader is unregistered only when it could not be interrupted, so the
						// writer can register anyway.
						RemovePathLock(foundReaderPathLock);
					}

				}
				else
				{
					// An existing overlapping writer is handed back as it is, and Begin is not
					// called on it again.
					return foundPathLock as WriterPathLock;
				}
			}

			var writerPathLock = new WriterPathLock(this, path);

			// Add throws when this exact path is already a key, which can happen if an interrupted
			// reader is still stored.
			_inUsePaths.Add(path, writerPathLock);

			writerPathLock.Begin();

			return writerPathLock;
		}

		public bool IsPathLockedForWriting(string path)
		{
			var match = WhereIsPathInUse(path);

			if (match.pathLock as WriterPathLock != null)
			{
				if (OnLogEvent != null)
				{
					OnLogEvent(String.Format("Path {0} is locked for writing at {1} from {2}", path, match.pathLock.Path, ((WriterPathLock)match.pathLock).Stack));
				}
				return true;
			}
			return false;
		}

		public PathMatch WhereIsPathInUse(string path)
		{
			var match = new PathMatch();

			if (path == null)
			{
				return match;
			}
			
			// An exact match always wins over an ancestor or descendant, and the quick lookup
			// avoids scanning the whole table.
			if (_inUsePaths.ContainsKey(path))
			{
				match.matchType = PathMatch.MatchType.Exact;
				match.pathLock = (IPathLock)_inUsePaths[path];
				return match;
			}

			// Only the first overlap in table order is returned, so with several overlapping locks
			// the one chosen is not fixed.
			lock (_inUsePaths.SyncRoot)
			{
			foreach (DictionaryEntry pathLockObj in _inUsePaths)
			{
				var testPath = pathLockObj.Key.ToString();

				if (PathUtils.IsWithinPath(path, testPath))
				{
					//this path is within a directory which is currently in use
					match.matchType = PathMatch.MatchType.Descendent;
					match.pathLock = (IPathLock)pathLockObj.Value;
					break;
				}

				if (PathUtils.IsWithinPath(testPath, path))
				{
					//this path is within a directory which is currently in use
					match.matchType = PathMatch.MatchType.Ancestor;
					match.pathLock = (IPathLock)pathLockObj.Value;
					break;
				}
			}
			}

			return match;
		}

		public void UnlockExactPath(string path)
		{
			if (_inUsePaths.ContainsKey(path))
			{
				var lockManager = (IPathLock) _inUsePaths[path];
				if (lockManager.End())
				{
					// Removal here uses the lock object as the key, while entries are keyed by
					// path string.
					_inUsePaths.Remove(lockManager);
				}
			}
		}

		#region IPathLock Members

		public void UnlockPath(string path)
		{
			var match = WhereIsPathInUse(path);

			if (match.matchType == PathMatch.MatchType.None)
			{
				return;
			}

			var lockManager = match.pathLock;

			if (lockManager.End())
			{
				_inUsePaths.Remove(lockManager);
			}
		}

		public bool AbortActivityForPath(string path)
		{
			var match = WhereIsPathInUse(path);

			if (match.matchType == PathMatch.MatchType.None)
			{
				// A path with no lock counts as already free.
				return true;
			}

            var readerPathLock = match.pathLock as ReaderPathLock;
            if (readerPathLock != null)
            {
                if (readerPathLock.InterruptBlocking())
                {
                    _inUsePaths.Remove(readerPathLock.Path);
                    return true;
                }
            }
            else
			{
				//writing lock can't be aborted
                return false;
            }
            return false;
        }

        public bool AbortAllActivity()
        {
			_allInterrupted = true;
			
			// A snapshot copy lets the loops run while other threads add or remove entries.
			var pathLocks = (Hashtable)_inUsePaths.Clone();

            foreach (var pathLock in pathLocks.Values)
            {
                var reader = pathLock as ReaderPathLock;
                if (reader != null)
                {
                    reader.Interrupt();
                }
            }

            var allReadingStopped = true;

			foreach (var pathLock in pathLocks.Values)
			{
			    var reader = pathLock as ReaderPathLock;

			    if (reader == null)
			    {
			        continue;
			    }

			    // Every reader is interrupted before any wait starts, so they wind down in
			    // parallel instead of one by one.
			    if (!reader.WaitUntilInactive())
			    {
			        allReadingStopped = false;
			    }
			}

			return allReadingStopped;
		}

		#endregion
		#endregion

		#region Private methods

		internal void RemovePathLock(IPathLock pathLock)
		{
			_inUsePaths.Remove(pathLock.Path);
		}

		#endregion
	}

}
