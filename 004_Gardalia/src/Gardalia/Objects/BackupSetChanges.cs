/*
 * Plain containers for the results of comparing backup sets. BackupSetChanges groups added,
 * removed and changed items with a table of moves. SymmetricDifference holds only added and
 * removed lists. MovedRoots ties one shallow watch root to any number of deeper watch roots, with
 * the direction of the move.
 */
using System.Collections;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public class BackupSetChanges
	{
		private ArrayList _added;
		private ArrayList _removed;
		private ArrayList _changed;

    /// <summary>
    /// Always starts empty and has no setter; callers fill it through the Hashtable that Moved
    /// returns.
    /// </summary>
    private Hashtable _moved = new Hashtable();

    public BackupSetChanges()
		{
			_added = new ArrayList();
			_removed = new ArrayList();
			_changed = new ArrayList();
		}

		/// <summary>
		/// Stores the given lists by reference, so later edits to them show through the properties;
		/// null arguments stay null.
		/// </summary>
		public BackupSetChanges(ArrayList added, ArrayList removed, ArrayList changed)
		{
			_added = added;
			_removed = removed;
			_changed = changed;
		}

    public Hashtable Moved
    {
      get
      {
        return _moved;
      }
    }

		public ArrayList Added
		{
			get
			{
				return _added;
			}
		}

		public ArrayList Removed
		{
			get
			{
				return _removed;
			}
		}

		public ArrayList Changed
		{
			get
			{
				return _changed;
			}
		}
	}

	public class SymmetricDifference
	{
		public ArrayList Added;
		public ArrayList Removed;

		public SymmetricDifference()
		{
			Added = new ArrayList();
			Removed = new ArrayList();
		}

		public SymmetricDifference(ArrayList added, ArrayList removed)
		{
			Added = added;
			Removed = removed;
		}
	}

	public class MovedRoots
	{
    public enum MoveDirection { MovedDeeper, MovedShallower };

    private MoveDirection _direction;
    private IBackupRoot _shallowWatch;
    /// <summary>
    /// Exposed as a read-only ICollection by DeepWatches; entries are added through AddDeepWatch.
    /// </summary>
    private System.Collections.ArrayList _deepWatches = new System.Collections.ArrayList();

    public MovedRoots(MoveDirection direction, IBackupRoot shallowWatch)
    {
      _direction = direction;
      _shallowWatch = shallowWatch;
    }

    public void AddDeepWatch(IBackupRoot deepWatch)
    {
      _deepWatches.Add(deepWatch);
    }

    public MoveDirection Direction
    {
      get
      {
        return _direction;
      }
    }

    public IBackupRoot ShallowWatch
    {
      get
      {
        return _shallowWatch;
      }
    }

    public System.Collections.ICollection DeepWatches
    {
      get
      {
        return _deepWatches;
      }
    }
  }
}
