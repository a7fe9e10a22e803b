/*
 * Wraps a backup set together with the session's root nodes and exclusion lists so they can be
 * edited as a group and saved in one step. The constructor loads root nodes, server exclusions and
 * local excluded extensions from the session's metadata handler, and edits happen on those
 * in-memory lists. The scheduling and overlay properties read and write the session config
 * directly instead. Commit saves root nodes, then local exclusions, then the backup set through
 * the metadata handler. CommitAsync runs that same sequence on a new thread and reports the
 * outcome through a callback.
 */
using System;
using System.Collections.Generic;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
  public class BackupSetProxy : IBackupSetProxy
  {
    private IUserSession _session;
    private IBackupSet _backupSet;
    private BackupSetCommitCallback _callback = null;


    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private List<string> _rootNodes;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private List<BackupExclusion> _serverExcl;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private List<LocalBackupExclusions> _excludedExtensions;

    private IFileProgress _progressDlg = null;

    public BackupSetProxy(IBackupSet backupSet, IUserSession session)
    {
      _backupSet = backupSet;
      _session = session;
      this.RootNodes = _session.MetadataHandler.LoadRootNodes();
      // Copies the handler's exclusions into a new list, so adding or removing entries here leaves
      // the handler's collection alone; when the config says to ignore server exclusions, the list
      // starts empty instead.
      this.ServerExclusions = !session.Config.IgnoreServerExclusions ? new List<BackupExclusion>(_session.MetadataHandler.ServerExclusions) : new List<BackupExclusion>();
      this.ExcludedExtensions = _session.MetadataHandler.ExcludedExtensions;
    }

    #region Properties

    public IBackupSet BackupSet
    {
      get
      {
        return _backupSet;
      }
      set
      {
        _backupSet = value;
      }
    }

    /// <summary>
    /// Empties the root node list and the backup set; both exclusion lists are left unchanged.
    /// </summary>
    public void Clear()
    {
      if (this.RootNodes != null)
        this.RootNodes.Clear();

      _backupSet.Clear();
    }

    public void Commit()
    {
      _session.MetadataHandler.SaveRootNodes(this.RootNodes);
      _session.MetadataHandler.UpdateLocalBackupExclusions(this.ExcludedExtensions);
      _session.MetadataHandler.CommitBackupSet(_backupSet);
    }

    public void Commit(IFileProgress progressDlg)
    {
      _session.MetadataHandler.SaveRootNodes(this.RootNodes);
      _session.MetadataHandler.UpdateLocalBackupExclusions(this.ExcludedExtensions);
      _session.MetadataHandler.CommitBackupSet(_backupSet, progressDlg);
    }

    public bool CommitNoThrow()
    {
      try
      {
        this.Commit();
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// The callback and progress object go into fields because the thread entry point takes no
    /// arguments. CommitInBackground reads them when it runs, so they hold whatever the latest call
    /// stored. The callback is invoked on that background thread.
    /// </summary>
    public void CommitAsync(IFileProgress progressDlg, BackupSetCommitCallback callback)
    {
      _callback = callback;
      _progressDlg = progressDlg;

      System.Threading.Thread y = new System.Threading.Thread(CommitInBackground);
      y.Start();
    }

    private void CommitInBackground()
    {
      // Set as soon as Commit returns, so an exception thrown by the callback itself after a
      // successful commit does not produce a second, SomeFailed callback.
      bool committed = false;
      try
      {
        this.Commit(_progressDlg);
        committed = true;
        if (_callback != null)
          _callback(BackupResult.AllSucceeded);
      }
      catch (Exception)
      {
        if (!committed && _callback != null)
          _callback(BackupResult.SomeFailed);
      }
    }

    public bool ShowBackupOverlays
    {
      get
      {
        return _session.Config.ShowBackupOverlays;
      }
      set
      {
        _session.Config.ShowBackupOverlays = value;
      }
    }

		public long BackupScanPeriod
		{
			get
			{
				return _session.Config.BackupScanPeriod;
			}
			set
			{
				_session.Config.BackupScanPeriod = value;
			}
		}

		public List<string> BackupExcludedExtensions
		{
			get
			{
				// Returns a new list, so adding to it changes nothing until it is assigned back
				// through the setter, which stores it as an array.
				return new List<string>(_session.Config.BackupExcludedExtensions);
			}
			set
			{
				_session.Config.BackupExcludedExtensions = value.ToArray();
			}
		}

		public bool FolderWatchersEnabled
		{
			get
			{
				return _session.Config.FolderWatchersEnabled;
			}
			set
			{
				// Unlike the other setters, this goes through the session's SetFolderWatchers
				// rather than writing the config value, while the getter still reads the config.
				_session.SetFolderWatchers(value);
			}
		}

		public bool BackupScanFiltering
		{
			get
			{
				return _session.Config.BackupScanFiltering;
			}
			set
			{
				_session.Config.BackupScanFiltering = value;
			}
		}

		public DateTime BackupStartTime
		{
			get
			{
				return _session.Config.BackupScanStart;
			}
			set
			{
				_session.Config.BackupScanStart = value;
			}
		}

		public DateTime BackupEndTime
		{
			get
			{
				return _session.Config.BackupScanEnd;
			}
			set
			{
				_session.Config.BackupScanEnd = value;
			}
		}

    public List<string> RootNodes
    {
      get
      {
        return _rootNodes;
      }
      set
      {
        _rootNodes = value;
      }
    }

    public List<BackupExclusion> ServerExclusions
    {
      get
      {
        return _serverExcl;
      }
      set
      {
        _serverExcl = value;
      }
    }

    public List<LocalBackupExclusions> ExcludedExtensions
    {
      get
      {
        return _excludedExtensions;
      }
      set
      {
        _excludedExtensions = value;
      }
    }

		#endregion
	}
}
