/*
 * Runs full scans of every backup root on a schedule. A one-shot threading timer ticks about once
 * a minute while Running. Each tick checks whether the scheduled scan time has come, queues a
 * snapshot, scans each root in turn under a read lock, and then works out the next scan time.
 * Config changes recalculate the schedule, adding a root forces an immediate pass, and Stop or
 * AbortScanAtPath interrupt the current root's lock through _foldercontext.
 */
using System;
using System.IO;
using System.Threading;
using System.ComponentModel;

using Gardalia.Objects;
using Gardalia.Common;
using Gardalia.Interfaces;

namespace Gardalia.UserSession.BackupFilter
{
	public class BackupScanController : IRunnable, ILogName
	{
		private const string LOGNAME = "BackupScanController";
		private readonly UserSession _userSession;
		/// <summary>
		/// Holds the context of the root being scanned, or the last one scanned, since it is not
		/// cleared afterwards; abort and stop act through its PathLock.
		/// </summary>
		private ScanContext _foldercontext;
		/* State */

		private bool IsScanning;
		/// <summary>
		/// Created disabled; Start arms it, and each callback re-arms it one-shot after it
		/// finishes, so timer callbacks do not overlap.
		/// </summary>
		private readonly Timer _waitTimer;
		private DateTime _nextscan;
		private DateTime _lastScan = DateTime.MinValue;
		private DateTime _missedScanWarning = DateTime.MinValue;

		public event Action<bool> OnFullScanCompleted;

		public DateTime NextScanDate
		{
			get
			{
				return _nextscan;
			}
		}

		public BackupScanController(UserSession session)
		{
			_userSession = session;
			
			_waitTimer = new Timer(TimerCallback, null, Timeout.Infinite, Timeout.Infinite);

			// The first scan is due StartupScanDelay milliseconds after construction, not after
			// Start.
			_nextscan = DateTime.Now.AddMilliseconds(_userSession.Config.StartupScanDelay);

			session.Config.PropertyChanged += ConfigPropertyChanged;
		}

		/// <summary>
		/// The schedule is rebuilt from _lastScan only after a completed scan and never mid-scan;
		/// otherwise the value set at construction or by the last pass stands.
		/// </summary>
		void ConfigPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			//only do it this way if we're not currently scanning
			if (_lastScan > DateTime.MinValue && !IsScanning)
			{
				if (e.PropertyName.Equals("BackupScanPeriod") || e.PropertyName.Equals("BackupScanFiltering") || e.PropertyName.Equals("BackupScanStart") || e.PropertyName.Equals("BackupScanEnd"))
				{
					CalculateNextScan(_lastScan);
				}
			}
		}

		void BackupSet_OnBackupRootRemoved(IBackupRoot removedBackupRoot)
		{
		
		}

		void BackupSet_OnBackupRootAdded(IBackupRoot newBackupRoot)
		{
			if (Running)
			{
				//for a quick run through the folders to pick up any changes.
				_nextscan = DateTime.Now;
				// Setting _nextscan to now lets the time check in TimerCallback pass, and a due
				// time of 0 fires the timer at once.
				_waitTimer.Change(0, 60000);
			}
		}
	
		public void ScanAllNow(bool retrySkipped = false)
		{
			if (IsScanning)
			{
				return;
			}

			// Passing false skips the schedule check, so the pass runs at once on the caller's
			// thread.
			TimerCallback(false, retrySkipped);
		}

		public void AbortScanAtPath(string path)
		{
			if (_foldercontext == null)
			{
				return;
			}

			// The running root is matched when it is the path itself or lies beneath it, so aborting
			// "C:\Data" does not interrupt a scan of "C:\Data2".
			if (_foldercontext.PathLock.Path.Equals(path, StringComparison.OrdinalIgnoreCase) || _foldercontext.PathLock.Path.StartsWith(path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
			{
				_foldercontext.PathLock.Interrupt();
			}
		}
	
		private void ScanAllBackupFolders(bool retrySkipped = false)
		{
			try
			{
				IsScanning = true;

				// Copies the roots first, so changes to the backup set during the pass do not
				// affect the loop.
				var roots = _userSession.MetadataHandler.BackupSet.BackupRootPaths.ToList<string>();

				_userSession.ScanRootPathStartTime = DateTime.Now;
				// Skipped files are cleared at the start of every full pass and rebuilt by the
				// scanners.
				_userSession.MetadataHandler.SkippedFileManager.ClearAll();
                
				foreach (var root in roots)
				{
				    // After Stop, every remaining root is passed over, but the pass still counts
				    // as completed below.
				    if (!Running) continue;

					_userSession.ScanRootFolderPath = root;
					
					var rootFolder = _userSession.MetadataHandler.GetFileDataByPath(root);

					if (rootFolder == null)
					{
						continue;
					}

					if (!_userSession.SystemTools.UnicodePathTools.DirectoryExists(rootFolder.FullDataPath))
					{
						continue;
					}

					using (var pathLock = _userSession.LockPathForReading(rootFolder.FullDataPath))
					{
						// The coordinator hands back an already interrupted lock when a writer
						// holds an overlapping path, so that root is skipped for this pass.
						if (pathLock.IsInterrupted || !Running)
						{
							continue;
						}

						_foldercontext = new ScanContext(pathLock, _userSession, _userSession.Config.IdleBackupScanDelay, _userSession.Config.BusyBackupScanDelay);

						var scanner = _userSession.MetadataHandler.GetFolderScanner(_foldercontext, _userSession, true);

						if (retrySkipped)
						{
							scanner.RebuildQueues = true;
						}

						scanner.SyncScan(rootFolder.FullDataPath, rootFolder);
					}
				}

				// Reached only when no root threw, so _lastScan and LastFullScan record successful
				// passes only.
				if (OnFullScanCompleted != null)
				{
					OnFullScanCompleted(true);
				}

				_missedScanWarning = DateTime.MinValue;
				_lastScan = DateTime.Now;
				_userSession.Config.LastFullScan = DateTime.Now;
			}
			catch (Exception ex)
			{
				_userSession.LogEvent(this, ex.ToString());

				if (OnFullScanCompleted != null)
				{
					OnFullScanCompleted(false);
				}
			}

			finally
			{
				_userSession.ScanRootFolderPath = string.Empty;
				_userSession.ScanRootPathStartTime = DateTime.MinValue;

				IsScanning = false;
			}
		}

		private void TimerCallback(bool validateTime, bool retrySkipped = false)
		{
			// Disables the timer while the scan runs; the finally block re-arms it.
			_waitTimer.Change(Timeout.Infinite, Timeout.Infinite);

			try
			{
			    if (CheckForMissedScan())
			    {
			        validateTime = false;
			    }

			    // A timer-driven run goes ahead only from _nextscan up to just under two minutes
			    // after it. For example, with _nextscan at 02:00, a tick at 02:01 scans, while a
			    // tick at 02:03 does not.
			    if (validateTime && (DateTime.Now < _nextscan || (DateTime.Now - _nextscan).TotalMinutes >= 2))
			    {
			        return;
			    }

			    _userSession.SynchronisationHandler.QueueNewSnapshot();

			    ScanAllBackupFolders(retrySkipped);

			    // Runs even after a failed pass, because ScanAllBackupFolders catches its own
			    // exceptions.
			    CalculateNextScan(DateTime.Now);
			}

			finally
			{
				if (Running)
				{
					_waitTimer.Change(60000, Timeout.Infinite);
				}
			}
		}

		/// <summary>
		/// Without filtering, the next scan is lastScan plus BackupScanPeriod milliseconds. With
		/// filtering it is the next BackupScanStart time of day: a start of 02:00 with lastScan at
		/// 14:30 gives 02:00 tomorrow, and lastScan at 01:15 gives 02:00 today.
		/// </summary>
		private void CalculateNextScan(DateTime lastScan)
		{
			if (!_userSession.Config.BackupScanFiltering)
			{
				_nextscan = lastScan.AddMilliseconds(_userSession.Config.BackupScanPeriod);
			}

			else if (lastScan.TimeOfDay > _userSession.Config.BackupScanStart.TimeOfDay)
			{
				_nextscan = lastScan.Date.AddDays(1).Add(_userSession.Config.BackupScanStart.TimeOfDay);
			}
			else
			{
				_nextscan = lastScan.Date.Add(_userSession.Config.BackupScanStart.TimeOfDay);
			}
		}

		private bool CheckForMissedScan()
		{
			// if nthe next scheduled scan is more than 2 minutes ago, it means a scan is being missed
			if ((DateTime.Now - _nextscan).TotalMinutes > 2 && (DateTime.Now - _lastScan).TotalMinutes > 5)
			{
			    // Moves a stale schedule forward from now, so the two-minute window in
			    // TimerCallback can open again.
			    CalculateNextScan(DateTime.Now);
			}

			// Warns only with filtering on, after a full scan in this session, at most once a day,
			// and when the last full scan is at least seven days old.
			if (!_userSession.Config.BackupScanFiltering || _userSession.Config.LastFullScan == null || _userSession.Config.LastFullScan.Value == DateTime.MinValue || _lastScan == DateTime.MinValue || (DateTime.Now - _missedScanWarning).TotalDays < 1 || (DateTime.Now - _userSession.Config.LastFullScan.Value).TotalDays < 7)
			{
				return false;
			}

			_missedScanWarning = DateTime.Now;

			// A true result makes the caller skip the time check and scan now.
			return _userSession.ShowScanWarning();
		}

		private void TimerCallback(object state)
		{
			TimerCallback(true);
		}

		/// <summary>
		/// Runs on a pool thread, so exceptions are logged here rather than left unhandled on that
		/// thread.
		/// </summary>
		private void CreateSnapshots(object state)
		{
			try
			{
				_userSession.MetadataHandler.RecreateRequiredSnapshots();
			}
			catch (Exception ex)
			{
				_userSession.LogEvent(this, ex.ToString());
			}
		}



		#region ILogName Members

		public string LogName
		{
			get { return LOGNAME; }
		}

		#endregion

		#region IRunnable Members

		public void Start()
		{
			_userSession.LogEvent(this, "Starting BackupScanController");

			_userSession.MetadataHandler.BackupSet.OnBackupRootAdded += BackupSet_OnBackupRootAdded;
			_userSession.MetadataHandler.BackupSet.OnBackupRootRemoved += BackupSet_OnBackupRootRemoved;

			//run snapshot creation in another thread so it doesn't hold up this thread.
			ThreadPool.QueueUserWorkItem(CreateSnapshots);

			// The first timer check comes a minute after Start.
			_waitTimer.Change(60000, Timeout.Infinite);

			Running = true;
		}

		public void Stop()
		{
			_userSession.LogEvent(this, "Stopping BackupScanController");

			_userSession.MetadataHandler.BackupSet.OnBackupRootAdded -= BackupSet_OnBackupRootAdded;
			_userSession.MetadataHandler.BackupSet.OnBackupRootRemoved -= BackupSet_OnBackupRootRemoved;

			_waitTimer.Change(Timeout.Infinite, Timeout.Infinite);
			Running = false;

			if (_foldercontext != null && _foldercontext.PathLock != null)
			{
				// Interrupts the read lock of an in-flight root scan so SyncScan can end early.
				_foldercontext.PathLock.Interrupt();
			}
		}

		public bool Running { get; private set; }

		#endregion

		#region IRunnable Members

		public event Action<bool> OnComplete;

		#endregion
	}
}
