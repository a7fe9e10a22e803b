/*
 * Keeps the set of backup roots, each a BackupRoot keyed by its path in a case-insensitive
 * Hashtable, with the same paths mirrored in a PathCollection that answers nesting questions:
 * exact match, the enclosing root, and roots lying below a path. Roots are added through the
 * private AddBackupRoot and removed through RemoveBackupRoot(BackupRoot), which update both
 * collections together and raise OnBackupRootAdded or OnBackupRootRemoved. The include, exclude
 * and query methods first locate the relevant root with Find, then hand finer inclusion and
 * exclusion rules to that BackupRoot. DiffFrom compares two sets to report added, removed, changed
 * and moved roots.
 */
using System;
using System.Collections;
using System.IO;
using Gardalia.Common;
using Gardalia.Factory.Windows;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Factory.Windows {
public class BackupSet : IBackupSet
{
	/// <summary>
	/// Mirror of the Hashtable keys used for ancestor and descendant searches; it must hold the
	/// same paths as _backupRoots, or Find and the Hashtable lookups disagree.
	/// </summary>
	private PathCollection _backupRootPaths = new PathCollection();
	/// <summary>
	/// Keys compare without regard to case, so "C:\Data" and "c:\data" name the same root.
	/// </summary>
	private Hashtable _backupRoots = new Hashtable(CaseInsensitiveHashCodeProvider.Default, CaseInsensitiveComparer.Default);

	public BackupSet()
	{
	}
	
	/// <summary>
	/// The path collection is cloned, and each root is cloned and re-keyed by its path; event
	/// subscribers are not carried over, since the new instance's events start empty.
	/// </summary>
	public IBackupSet Clone()
	{
		var clone = new BackupSet();
		clone._backupRootPaths = _backupRootPaths.Clone();
		foreach (BackupRoot backupRoot in _backupRoots.Values)
		{
			clone._backupRoots.Add(backupRoot.Path, backupRoot.Clone());
		}

		return clone;
	}
	
	public bool Contains(string path)
	{
		return _backupRoots.ContainsKey(path);
	}
	
	public string IncludePathForBackup(string path)
	{
		return IncludePathForBackup(path, false);
	}
	
	/// <summary>
	/// If no root covers the path, it becomes a new root and absorbs every existing root below it;
	/// otherwise the enclosing root is asked to include it. Example: with roots C:\A\B and C:\A\C,
	/// including C:\A adds root C:\A, then removes both old roots and merges each into it. The path
	/// is returned as given in both branches.
	/// </summary>
	public string IncludePathForBackup(string path, bool hidden)
	{

        BackupRoot backupRoot = (BackupRoot)FindBackupRootForPath(path);
        if (backupRoot == null)
        {

            // Sub paths are captured before the new root is added and changes the path collection.
            ICollection subPaths = _backupRootPaths.Find(path).SubPaths;
            AddBackupRoot(path.TrimEnd(_slash), hidden);

            // The bool overload does not hand back the new root, so it is looked up again; both
            // the add and the lookup trim trailing separators.
            backupRoot = (BackupRoot)FindBackupRootForPath(path);
            if (subPaths.Count > 0)
            {
                foreach (string subPath in subPaths)
                {
                    BackupRoot removed = RemoveBackupRoot(subPath);
                    backupRoot.Merge(removed, false);
                }
            }

        }
        else
        {	
    		backupRoot.IncludePath(path);
        }

        return path;
	}
	
	/// <summary>
	/// Returns the path when a root was removed or the enclosing root accepted the exclusion, and
	/// an empty string when nothing applied.
	/// </summary>
	public string ExcludePathForBackup(string path)
	{
		PathSearchResult searchResult = _backupRootPaths.Find(path);
		if (searchResult.IsExactMatch) // whole root
		{
			RemoveBackupRoot(path);
			return path;
		}

		if (null != searchResult.FirstSuperPath) // excluded from path
		{
			BackupRoot backupRoot = GetBackupRootAtPath(searchResult.FirstSuperPath);
			if (backupRoot.ExcludePath(path))
			{
				return path;
			}
			else
			{
				return string.Empty;
			}
		}

		// The path encloses roots but lies under none, so every root beneath it is dropped.
		if (null != searchResult.FirstSubPath) // take out other root
		{
			foreach (string subPath in searchResult.SubPaths)
			{
				RemoveBackupRoot(subPath);
			}
			return path;
		}

		return string.Empty;

	}
	
	/// <summary>
	/// True when the path is a root, lies under a root without being excluded, or is excluded but
	/// the root still has inclusions below it, so a folder that only leads to included children
	/// still counts.
	/// </summary>
	public bool IsIncludeOrHasInclusions(string path)
	{
		PathSearchResult searchResult = _backupRootPaths.Find(path);
		if (searchResult.IsExactMatch)
		{
			return true;
		}
		
		// FirstSuperPath may be null; GetBackupRootAtPath then returns null and both later checks
		// fail.
		BackupRoot backupRoot = GetBackupRootAtPath(searchResult.FirstSuperPath);
		
		if (null != backupRoot && backupRoot.IsPathExcluded(path, true) == false)
		{
			return true;
		}

        return null != backupRoot && backupRoot.PathHasInclusions(path);
	}
	
	//// Called by syncengine when checking whether a file or folder is included for backup:
	//// For folders, if no part of the path is included for sync, nor child folders, then don't bother listing it
	//
	public bool IsIncludedForBackup(string path, bool isFile)
	{
		return IsIncludedForBackup(path, isFile, true);
	}

	/// <summary>
	/// With checkExclusions false, any path under a root counts as included; !isFile tells the root
	/// whether the path is a folder.
	/// </summary>
	public bool IsIncludedForBackup(string path, bool isFile, bool checkExclusions)
	{
		PathSearchResult searchResult = _backupRootPaths.Find(path);
		if (searchResult.IsExactMatch)
		{
			return true;
		}

		BackupRoot backupRoot = GetBackupRootAtPath(searchResult.FirstSuperPath);
        return null != backupRoot && ((checkExclusions == false) || backupRoot.IsPathExcluded(path, !isFile) == false);
	}

	public ICollection BackupRoots
	{
		get
		{
			return _backupRoots.Values;
		}
	}
	
	public ICollection BackupRootPaths
	{
		get
		{
			return _backupRoots.Keys;
		}
	}
	
	/// <summary>
	/// Returns the root at the path itself or, failing that, the first super path from the search;
	/// null if neither is a root.
	/// </summary>
	public IBackupRoot FindBackupRootForPath(string path)
	{
		PathSearchResult searchResult = _backupRootPaths.Find(path);
		return GetBackupRootAtPath(searchResult.FindSelfOrFirstSuperPath());
	}
	
	/// <summary>
	/// Null or empty paths give null; trailing separators are trimmed, so "C:\A\" finds root
	/// "C:\A".
	/// </summary>
	public BackupRoot GetBackupRootAtPath(string path)
	{
		if (!string.IsNullOrEmpty(path))
		{					
			if (_backupRoots.ContainsKey(path.TrimEnd(_slash)))
			{
				return (BackupRoot)_backupRoots[path.TrimEnd(_slash)];
			}
		}

		return null;		
	}
    //true for network device that we have already in our backup set
	public bool IsNetworkDeviceAlreadySelected(string path)
    {
        // Compares against the root of the given path, e.g. "D:\Work\x" gives "D:\", and returns
        // true if any backup root path contains it as a case-insensitive substring, such as
        // "D:\Docs". Null or empty input returns false.
        if (!string.IsNullOrEmpty(path))
        {
            DirectoryInfo info = new DirectoryInfo(path);
            info = info.Root;

        foreach(BackupRoot root in _backupRoots.Values)
        {                     
            if(root.Path.IndexOf(info.FullName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
    }
            return false; 
    }

	/// <summary>
	/// A covering root decides, in order: excluded (or, for folders with included descendants,
	/// WatchedWithInclusions), having exclusions, or plainly watched. Without a covering root,
	/// roots lying beneath the path give HasWatchedChildren, otherwise None.
	/// </summary>
	public BackupWatchStatus GetWatchStatus(string path, bool isFile)
	{
		PathSearchResult searchResult = _backupRootPaths.Find(path);

		BackupRoot backupRoot = GetBackupRootAtPath(searchResult.FindSelfOrFirstSuperPath());
		if (null != backupRoot)
		{
			if (backupRoot.IsPathExcluded(path, !isFile))
			{
                return (isFile == false && backupRoot.PathHasInclusions(path)) ? BackupWatchStatus.WatchedWithInclusions : BackupWatchStatus.WatchedExcluded;
			}
			if (backupRoot.PathHasExclusions(path))
			{
				return BackupWatchStatus.WatchedWithExclusions;
			}
			return BackupWatchStatus.Watched;
		}

		if (null != searchResult.FirstSubPath)
		{
			return BackupWatchStatus.HasWatchedChildren;
		}

		return BackupWatchStatus.None;
	}
	
	// For pairwise comparing and search for which roots have been added or removed
	public BackupSetChanges DiffFrom(IBackupSet other)
	{
		// Changed holds this set's version of each root whose content differs from other's;
		// Removed holds other's roots missing here; Added holds this set's roots missing from
		// other.
		BackupSetChanges changes = new BackupSetChanges();
		
		// Examine changed and removed backup roots - use this hashtable
		foreach (BackupRoot otherBackupRoot in other.BackupRoots)
		{
			if (_backupRoots.ContainsKey(otherBackupRoot.Path))
			{
				BackupRoot backupRoot = (BackupRoot)_backupRoots[otherBackupRoot.Path];
				if (!backupRoot.Equals(otherBackupRoot)) 
				{
					changes.Changed.Add(backupRoot);
				} 
			} 
			else 
			{
				changes.Removed.Add(otherBackupRoot);
			}
		}
		
		// Examine added backup roots - iterate over all backup roots.
		foreach (BackupRoot backupRoot in BackupRoots)
		{
			if (!other.Contains(backupRoot.Path))
			{
				changes.Added.Add(backupRoot);
			}
		}

		// Look for added inside removed (move deeper) or added outside removed (move shallower)
		foreach (BackupRoot addedBackupRoot in changes.Added)
		{
			// An added root inside a removed one is recorded as a deeper move keyed by the removed
			// root; a removed root inside an added one as a shallower move keyed by the added
			// root. Example: other has C:\A and this set has C:\A\B, giving MovedDeeper with
			// shallow watch C:\A and deep watch C:\A\B.
			foreach (BackupRoot removedBackupRoot in changes.Removed)
			{
				if (PathUtils.IsWithinPath(addedBackupRoot.Path, removedBackupRoot.Path))
				{ 
					MovedRoots movedRoots = AddMovedRoot(changes.Moved, MovedRoots.MoveDirection.MovedDeeper, removedBackupRoot);
					movedRoots.AddDeepWatch(addedBackupRoot);
				}
				else if (PathUtils.IsWithinPath(removedBackupRoot.Path, addedBackupRoot.Path))
				{
					MovedRoots movedRoots = AddMovedRoot(changes.Moved, MovedRoots.MoveDirection.MovedShallower, addedBackupRoot);
					movedRoots.AddDeepWatch(removedBackupRoot);
				}														
			}
		}

		// remove moved ( added/removed ) backup roots
		foreach (MovedRoots movedRoots in changes.Moved.Values)
		{
			// Roots reported as moves are taken out of Added and Removed so they do not also
			// appear as plain additions or removals.
			changes.Added.Remove(movedRoots.ShallowWatch);
			changes.Removed.Remove(movedRoots.ShallowWatch);
			foreach (BackupRoot deepWatch in movedRoots.DeepWatches)
			{
				changes.Added.Remove(deepWatch);
				changes.Removed.Remove(deepWatch);
			}
		}
		
		return changes;
	}

	/// <summary>
	/// Returns null and skips the merge when a root with that path already exists.
	/// </summary>
	public BackupRoot AddMergedBackupRoot(GardaliaFileData fileData, BackupRoot mergeRoot)
	{
        BackupRoot backupRoot = AddBackupRoot(fileData);
        if (null != backupRoot)
        {
            backupRoot.Merge(mergeRoot, true);
        }
        return backupRoot;
	}

    public BackupRoot AddBackupRoot(GardaliaFileData fileData)
    {
        BackupRoot newBackupRoot = new BackupRoot(fileData);
        return AddBackupRoot(newBackupRoot) ? newBackupRoot : null;
    }
	
	/// <summary>
	/// Hidden is set only on a newly created root; an existing root keeps its flag and false is
	/// returned.
	/// </summary>
	public bool AddBackupRoot(string path, bool hidden)
	{
		BackupRoot newBackupRoot = AddBackupRoot(path);
		if (null != newBackupRoot)
		{
			newBackupRoot.Hidden = hidden;
			return true;
		}
		
		return false;
	}
        
		// trim off trailing slash
    public BackupRoot RemoveBackupRoot(string path)
	{
        path = path.TrimEnd(_slash);
        // Returns the removed root so callers such as IncludePathForBackup can merge it elsewhere;
        // null when no root has that path.
        if (_backupRoots.ContainsKey(path))
        {
			BackupRoot backupRoot = (BackupRoot)_backupRoots[path];
			RemoveBackupRoot(backupRoot);
			return backupRoot;
        }

        return null;        
	}
    
	/// <summary>
	/// Uses the root's stored Path as the key without trimming, and raises OnBackupRootRemoved only
	/// when something was removed.
	/// </summary>
	public bool RemoveBackupRoot(BackupRoot backupRoot)
	{
        if (_backupRoots.ContainsKey(backupRoot.Path))
        {
            _backupRoots.Remove(backupRoot.Path);
            _backupRootPaths.Remove(backupRoot.Path);
            
            if (null != OnBackupRootRemoved)
            {
	            OnBackupRootRemoved(backupRoot);
            }

            return true;
        }

        return false;        
	}
	
	public void FireOnBackupRootUpdated(IBackupRoot root)
	{	
		if (null != OnBackupRootUpdated)
		{
			OnBackupRootUpdated(root);
		}		
	}
	
	/// <summary>
	/// Empties both collections without raising OnBackupRootRemoved for the dropped roots.
	/// </summary>
	public void Clear()
	{
        _backupRootPaths.Clear();
        _backupRoots.Clear();
	}
	
	public event BackupRootAddedDelegate OnBackupRootAdded;
	public event BackupRootRemovedDelegate OnBackupRootRemoved;
	public event BackupRootUpdatedDelegate OnBackupRootUpdated;
		
	// trim off trailing slash
	private BackupRoot AddBackupRoot(string path)
	{
	 	path = path.TrimEnd(_slash);

        BackupRoot newBackupRoot = new BackupRoot(path);
        return AddBackupRoot(newBackupRoot) ? newBackupRoot : null;
	}
	
	/// <summary>
	/// A path already present, compared case-insensitively, leaves the set unchanged, raises no
	/// event and returns false.
	/// </summary>
	private bool AddBackupRoot(BackupRoot backupRoot)
	{
		if (!_backupRoots.ContainsKey(backupRoot.Path))
		{
			_backupRoots.Add(backupRoot.Path, backupRoot);
			_backupRootPaths.Add(backupRoot.Path);
            
			if (null != OnBackupRootAdded)
			{
				OnBackupRootAdded(backupRoot);
			}
	            
			return true;
		}

		return false;

	}

    /// <summary>
    /// Groups moves by the shallow root's path so several deep roots under one shallow root share a
    /// single MovedRoots entry; once an entry exists, the direction passed on later calls is
    /// ignored.
    /// </summary>
    private static MovedRoots AddMovedRoot(Hashtable allMovedRoots, MovedRoots.MoveDirection direction, BackupRoot shallowWatch)
    {
        MovedRoots movedRoots;
        if (allMovedRoots.ContainsKey(shallowWatch.Path))
        {
            movedRoots = (MovedRoots) allMovedRoots[shallowWatch.Path];
        }
        else
        {
            movedRoots = new MovedRoots(direction, shallowWatch);
            allMovedRoots.Add(shallowWatch.Path, movedRoots);
        }

        return movedRoots;
    }

	/// <summary>
	/// Only the platform separator is trimmed; TrimEnd removes every trailing one, so "C:\Data\\"
	/// becomes "C:\Data".
	/// </summary>
	private static readonly char[] _slash = new char[]{Path.DirectorySeparatorChar};
}
}
