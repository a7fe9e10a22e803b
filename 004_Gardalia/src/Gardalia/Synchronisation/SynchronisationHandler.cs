/*
 * Coordinates every queue of a sync client. Communication queues carry requests to the server,
 * transfer queues move file data up and down, hash queues fingerprint changed files, and a
 * peer-to-peer handler exchanges file data with machines on the local network. Each of these has a
 * briefcase copy and a backup copy, and the isBackup flag picks between them. One-shot timers
 * drive periodic downsyncs, download batches, share syncs, usage reports and backup-position
 * reports: each builds a sync object, queues it, blocks on WaitForFinish and then rearms itself. A
 * stack thread turns recorded file changes into sync objects once each change is old enough. Queue
 * events update a shared sync state, two operation histories and an optional status monitor
 * guarded by a reader-writer lock; Start must run before any periodic work happens, and Stop halts
 * the queues in parallel and then waits for each to finish.
 */
using Gardalia.Common;
using Gardalia.Communications;
using Gardalia.Delegates;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.P2P;
using Gardalia.Synchronisation.Commands;
using Gardalia.Synchronisation.DataTransfer;
using Gardalia.Synchronisation.DownSync;
using Gardalia.Synchronisation.Extensions;
using Gardalia.Synchronisation.LiveSync;
using Gardalia.Synchronisation.Queues;
using Gardalia.SocketClient;
using Gardalia.Synchronisation;
using Gardalia.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using Version = System.Version;

namespace Gardalia.Synchronisation
{
	/// <summary>
	/// Briefcase members exist only when the config has an L drive: the comms, upload and download
	/// queues, the P2P handler and queue, and the sync, download and share timers. Backup members
	/// exist only when backup is enabled. This is why almost every member tests for null before
	/// use, and why a null queue is read as offline or not configured.
	/// </summary>
	public class SynchronisationHandler : ILogName, ISynchronisationHandlerInternal, ISynchronisationHandler, IRunnable
	{
		#region Constants

		/// <summary>
		/// Multiplier on SyncInterval for the download timer. With a 20000 ms sync interval the
		/// first download batch is looked for 300000 ms after Start.
		/// </summary>
		private const int DOWNSYNC_DOWNLOADS_INTERVAL = 15;
		/// <summary>
		/// Multiplier on SyncInterval for the share timer's first interval. SetShareInterval,
		/// IncreaseShareInterval and ResetShareInterval can later replace it.
		/// </summary>
		private const int DOWNSYNC_SHARE_INTERVAL = 15;
		private const string LOGNAME = "SynchronisationHandler";
		/// <summary>
		/// Attempt limit for each integrity phase. The loops test Succeeded++ &lt; INTEGRITY_RETRY,
		/// so the values 0 to 4 pass and at most five attempts run.
		/// </summary>
		private const int INTEGRITY_RETRY = 5;

		#endregion

		#region Private Fields

		private readonly IUserSession _usersession;

		// Transfer Queues
		private readonly TransferQueue _downloadqueue;
		/// <summary>
		/// Briefcase transfer queues. StartTransferQueues points both at the transfer server once
		/// an endpoint is known; until then they are not running.
		/// </summary>
		private readonly TransferQueue _uploadqueue;

		// Communication Queues
		private readonly CommunicationQueue _commsqueue;
		/// <summary>
		/// Created whatever the config, so info items and account requests have a connection even
		/// without briefcase or backup. It also receives the transfer server endpoint.
		/// </summary>
		private CommunicationQueue _infoqueue;

		// Backup Queues
		private TransferQueue _backupdownloadqueue;
		/// <summary>
		/// Backup transfer queues, created by SetupBackupQueues in the constructor or later by
		/// UpdateRunningQueues when backup is switched on.
		/// </summary>
		private TransferQueue _backupuploadqueue;
		/// <summary>
		/// Backup communication queue. QueueSyncItem routes every isBackup item here, and several
		/// account requests use it when the briefcase comms queue is missing.
		/// </summary>
		private CommunicationQueue _backupcommsqueue;

		//P2P handler and queue
		private readonly P2PHandler _p2pHandler;
		/// <summary>
		/// Guards _p2pResponse. SendP2PToAll clears it before broadcasting, and OnDataAvailable
		/// fills it only if it is still empty, so the first peer to answer wins.
		/// </summary>
		private readonly object _p2pLock = new object();
		/// <summary>
		/// Manual-reset event that SendP2PToAll waits on and OnDataAvailable sets. Stop sets and
		/// closes it so that a waiting caller is released.
		/// </summary>
		private readonly ManualResetEvent _p2pEvent;
		private P2PResponse _p2pResponse;
		/// <summary>
		/// Local-network transfer queue. The Abort methods and the status monitor treat it
		/// alongside the server transfer queues.
		/// </summary>
		private readonly P2PTransferQueue _p2pqueue;

		// Timers controlling downsync, downloads and a lot more!
		private readonly System.Timers.Timer _synctimer;
		/// <summary>
		/// Every timer here has AutoReset false. Its handler disables it while working and restarts
		/// it in a finally block, so two runs of one timer never overlap.
		/// </summary>
		private readonly System.Timers.Timer _downloadtimer;
		private readonly System.Timers.Timer _sharetimer;
		private System.Timers.Timer _backupPositionTimer;
		/// <summary>
		/// Exists only when ShowTeamFolders is set, so UpdateTeamFolders skips its rearm steps
		/// otherwise.
		/// </summary>
		private readonly System.Timers.Timer _teamFoldersTimer;
		private readonly System.Timers.Timer _usageTimer;

		//Buffer Pools
		private readonly object _syncLock, _transferLock;
		private BufferPool _p2ppool = new BufferPool(1, 2, 1048584);
		private BufferPool _bufferpool = new BufferPool(2, 2, 1048576);

		//Events
		public event Action<bool> OnComplete;

		//Hash Queues
		private readonly HashQueue _briefcasehashqueue;
		private HashQueue _backuphashqueue;
		/// <summary>
		/// Display history of finished up and down operations, newest first and kept near 300
		/// entries. Each list is locked on itself because queue threads write to it while the
		/// status monitor reads it.
		/// </summary>
		private readonly List<string> _lastCommsOperations = new List<string>(300);
		private readonly List<string> _lastBackupOperations = new List<string>(300);

		//Pause Events
		public IWaitObject DownloadPaused { get; private set; }
		public IWaitObject UploadPaused { get; private set; }
		public IWaitObject BackupUploadsPaused { get; private set; }
		public IWaitObject P2PTransfersPaused { get; private set; }

		//Pre Sync Event
		private IWaitObject _presyncevent;
		/// <summary>
		/// Whether the pre-sync ended with the data in place. The offline handler sets it to false,
		/// so StartPreSync throws PreSyncNotCompleteException after it wakes.
		/// </summary>
		private bool _presynccomplete;
		/// <summary>
		/// Serializes the offline handler's pre-sync release with the end of StartPreSync, where
		/// the panel is cleared and Finished is called.
		/// </summary>
		private readonly object _presynclock;

		//Stack
		private readonly Thread _stackThread;
		/// <summary>
		/// Loop flag for StackThreadWorker. Stop clears it and pulses _stack so the worker leaves
		/// any wait and exits.
		/// </summary>
		private bool _stackRunning;
		/// <summary>
		/// Pending file changes in arrival order. Access is guarded by Monitor on the queue object
		/// itself, because the worker uses Monitor.Wait and Pulse on it.
		/// </summary>
		private readonly Queue<StackEntry> _stack = new Queue<StackEntry>();

		//Misc
		private SyncState _syncstate = SyncState.InSync;
		private IntegrityCheckStream _integritycheck;
		private BackupIntegrityCheck _backupcheck;
		/// <summary>
		/// Volatile because queue event threads read it (the online handler returns early while it
		/// is set) and RunIntegrityCheck writes it on another thread.
		/// </summary>
		private volatile bool _integritycheckinprogress = false;
		/// <summary>
		/// Set only after both passes of an L-drive integrity check succeed. It lets
		/// CommsQueueFinishedDownSync commit the integrity sync time.
		/// </summary>
		private bool _commitintegritytime = false;
		/// <summary>
		/// True from Start when the previous shutdown was not clean. While it stays true, Stop does
		/// not record a clean shutdown, so the next Start asks for an integrity check again.
		/// </summary>
		private bool _integrityrequired = false;
		private readonly Version _appVersion;
		/// <summary>
		/// Set by RunIntegrityCheck when items are still queued. The end-of-item handlers show one
		/// "sync finished" notification once both comms queues are empty, then clear it.
		/// </summary>
		private bool _alertonempty = false;
		private IPreSyncPanel _presyncpanel;
		/// <summary>
		/// Makes the offline and online notifications appear once per transition instead of once
		/// per event.
		/// </summary>
		private bool _wasOffline = false;
		/// <summary>
		/// Overwritten in the constructor with the configured URL format, with the base domain
		/// inserted.
		/// </summary>
		readonly string GARDALIASERVERCONFIGURL = "http://files.<DOMAIN>/static/client/Config.xml";
		private IStatusMonitorDialog _statusMonitor;
		/// <summary>
		/// Readers are the queue event handlers, which only dereference _statusMonitor.
		/// AssignStatusEvents and RemoveStatusEvents take the write lock to swap the reference.
		/// </summary>
		private ReaderWriterLockSlim _statusMonitorLock;

		#endregion

		/// <summary>
		/// Builds only the queues and timers the config enables. Nothing connects, hashes or ticks
		/// until Start runs.
		/// </summary>
		public SynchronisationHandler(IUserSession userSession, Version appVersion)
		{
			_appVersion = appVersion;
			_usersession = userSession;
			// Keys compare without regard to case. Start and RePrioritize replace the dictionary
			// with LoadPriority's result.
			PriorityExts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			// Replaces the "<DOMAIN>" token in the configured format with BaseDomain.
			// RetrieveServerConfig downloads from the result.
			GARDALIASERVERCONFIGURL = _usersession.Config.GardaliaServerConfigUrlFormat.Replace("<DOMAIN>", _usersession.Config.BaseDomain);
			_syncLock = new object();
			_transferLock = new object();
			_presynclock = new object();
			_statusMonitorLock = new ReaderWriterLockSlim();
			// The four pause objects start set, meaning not paused. PauseTransfers and the
			// Pause*Queue toggles reset them.
			DownloadPaused = userSession.Factory.GetWaitObject(true);
			UploadPaused = userSession.Factory.GetWaitObject(true);
			BackupUploadsPaused = userSession.Factory.GetWaitObject(true);
			P2PTransfersPaused = userSession.Factory.GetWaitObject(true);

			// Everything in this block is briefcase-only. Without an L drive the comms, upload and
			// download queues stay null and QueueSyncItem falls back to completing briefcase items
			// unqueued.
			if(userSession.Config.HasLDrive)
			{
				// Setup hash queue
				_briefcasehashqueue = new HashQueue(_usersession);
				_briefcasehashqueue.OnBeginHash += BriefcaseHashQueueOnOnBeginHash;
				_briefcasehashqueue.OnEndHash += BriefcaseHashQueueOnOnEndHash;
				_briefcasehashqueue.OnProgressChanged += BriefcaseHashQueueOnOnProgressChanged;

				// Setup communications queues
				_commsqueue = new CommunicationQueue(_usersession, true);
				// Every queue shares the same two authentication handlers, so credentials and
				// failure handling are identical for briefcase, backup and info connections.
				_commsqueue.OnAuthenticationFail += CommsQueueAuthenticationFailedHandler;
				_commsqueue.OnAuthenticationRequired += CommsQueueAuthenticationRequiredHandler;
				_commsqueue.OnBeginSyncingItem += CommsQueueBeginSyncingItemHandler;
				_commsqueue.OnControlCommand += CommsQueueControlCommandHandler;
				_commsqueue.OnEndSyncingItem += CommsQueueEndSyncingItemHandler;
				// Fires when a downsync pass ends. The handler decides whether to commit the
				// server time or finish a pre-sync.
				_commsqueue.OnFinishedDownSync += CommsQueueFinishedDownSync;
				_commsqueue.OnEnteringOfflineMode += CommsQueueEnteringOfflineModeHandler;
				_commsqueue.OnEnteringOnlineMode += CommsQueueEnteringOnlineModeHandler;

				//Setup transfer queues
				_downloadqueue = new TransferQueue(_usersession, true, SyncDirection.Down);
				_downloadqueue.OnAuthenticationFail += CommsQueueAuthenticationFailedHandler;
				_downloadqueue.OnAuthenticationRequired += CommsQueueAuthenticationRequiredHandler;
				_downloadqueue.OnBeginSyncingItem += DownloadQueueBeginSyncingItemHandler;
				_downloadqueue.OnEndSyncingItem += DownloadQueueEndSyncingItemHandler;
				// Transfer queues share the transfer offline and online handlers. Going offline
				// triggers a fresh GetTransferServer.
				_downloadqueue.OnEnteringOfflineMode += TransferQueueEnteringOfflineModeHandler;
				_downloadqueue.OnEnteringOnlineMode += TransferQueueEnteringOnlineModeHandler;
				// Only the briefcase download queue reports finished batches. That is the point
				// where the download server time gets committed.
				_downloadqueue.OnFinishedTransfers += DownloadQueueFinishedTransfers;

				_uploadqueue = new TransferQueue(_usersession, true, SyncDirection.Up);
				_uploadqueue.OnAuthenticationFail += CommsQueueAuthenticationFailedHandler;
				_uploadqueue.OnAuthenticationRequired += CommsQueueAuthenticationRequiredHandler;
				_uploadqueue.OnBeginSyncingItem += UploadQueueBeginSyncingItemHandler;
				_uploadqueue.OnEndSyncingItem += UploadQueueEndSyncingItemHandler;
				_uploadqueue.OnEnteringOfflineMode += TransferQueueEnteringOfflineModeHandler;
				_uploadqueue.OnEnteringOnlineMode += TransferQueueEnteringOnlineModeHandler;

				//Setup P2P Handlers
				_p2pEvent = new ManualResetEvent(false);

				// The peer identity combines the client identifier, machine name and username.
				// UpdateP2PUsername rebuilds it when the username changes.
				_p2pHandler = new P2PHandler(new PeerInfo(_usersession.Config.ClientIdent, Environment.MachineName, _usersession.Config.Username), _usersession.Factory, _usersession.Logger);
				_p2pHandler.OnEnteringOfflineMode += P2PHandlerEnteringOfflineMode;
				_p2pHandler.OnEnteringOnlineMode += P2PHandlerEnteringOnlineMode;

				_p2pqueue = new P2PTransferQueue(_usersession);

				//Setup timers
				_synctimer = new System.Timers.Timer
				{
					Interval = _usersession.Config.SyncInterval,
					AutoReset = false
				};
				// One-shot timer. SyncTimerElapsed runs StartSync, which rearms it in its finally
				// block, so the next downsync is measured from the end of the previous one.
				_synctimer.Elapsed += SyncTimerElapsed;

				// Fires SyncInterval multiplied by DOWNSYNC_DOWNLOADS_INTERVAL milliseconds after
				// each start.
				_downloadtimer = new System.Timers.Timer
				{
					Interval = _usersession.Config.SyncInterval * SynchronisationHandler.DOWNSYNC_DOWNLOADS_INTERVAL,
					AutoReset = false
				};
				_downloadtimer.Elapsed += DownSyncDownloadsTimerElapsed;

				// Uses the same multiplier scheme as the download timer, but for share downsyncs.
				_sharetimer = new System.Timers.Timer
				{
					Interval = _usersession.Config.SyncInterval * DOWNSYNC_SHARE_INTERVAL,
					AutoReset = false
				};
				_sharetimer.Elapsed += ShareTimerElapsed;

				if(_usersession.Config.ShowTeamFolders)
				{
					// Checks team folder permissions every 60000 ms, one minute, and only when
					// ShowTeamFolders is on.
					_teamFoldersTimer = new System.Timers.Timer
					{
						Interval =60000D,
						AutoReset = false
					};
					_teamFoldersTimer.Elapsed += TeamFoldersTimerElapsed;
				}
			}

			if(userSession.Config.EnableBackup)
			{
				// SetupBackupQueues builds the backup hash, comms, upload and download queues plus
				// a position timer using BackupPositionInterval.
				SetupBackupQueues();

				// Replaces the timer that SetupBackupQueues just created, so the first position
				// report comes 10000 ms after the timer is first started. UpdateBackupPositions
				// then switches it to BackupPositionInterval.
				_backupPositionTimer = new System.Timers.Timer
				{
					Interval = 10000D,
					AutoReset = false
				};
				_backupPositionTimer.Elapsed += BackupPositionTimerElapsed;
			}
			// util queues
			_infoqueue = new CommunicationQueue(_usersession, true);
			_infoqueue.OnAuthenticationFail += CommsQueueAuthenticationFailedHandler;
			_infoqueue.OnAuthenticationRequired += CommsQueueAuthenticationRequiredHandler;
			_infoqueue.OnEnteringOfflineMode += TransferQueueEnteringOfflineModeHandler;
			_infoqueue.OnEnteringOnlineMode += TransferQueueEnteringOnlineModeHandler;

			// Stack thread
			_stackThread = new Thread(StackThreadWorker);

			//Setup Usage timer
			_usageTimer = new System.Timers.Timer
			{
				AutoReset = false,
				Interval = 300000D
			};
			// Reports account usage every 300000 ms, five minutes. Start also runs UpdateUsage
			// once on a pool thread.
			_usageTimer.Elapsed += UsageTimerElapsed;
		}

		#region Public Properites

		public Gardalia.Objects.HashItemInfo CurrentBackupLargeHashItem
		{
			// Null when backup is not configured or nothing large is being hashed.
			get { return _backuphashqueue != null && _backuphashqueue.CurrentLargeHashItem != null ? _backuphashqueue.CurrentLargeHashItem : null; }
		}

		public Gardalia.Objects.HashItemInfo CurrentBackupSmallHashItem
		{
			get { return _backuphashqueue != null && _backuphashqueue.CurrentSmallHashItem != null ? _backuphashqueue.CurrentSmallHashItem : null; }
		}

		public bool IsBackupPaused
		{
			// Reads as not paused when the queue does not exist.
			get { return _backupuploadqueue != null ? _backupuploadqueue.Paused : false; }
		}

		public bool IsSyncDownloadsPaused
		{
			get { return _downloadqueue != null ? _downloadqueue.Paused : false; }
		}

		public bool IsSyncUploadsPaused
		{
			get { return _uploadqueue != null ? _uploadqueue.Paused : false; }
		}

		public bool ItemsToDownSync {get;set;}

		public bool ItemsToUpSync
		{
			// True only while the comms queue is running and holds at least one upward item.
			get { return _commsqueue != null && _commsqueue.Running && _commsqueue.UpCount > 0; }
		}

		public BufferPool Bufferpool
		{
			get { return _bufferpool; }
		}

		public BufferPool P2Ppool
		{
			get { return _p2ppool; }
		}

		/// <summary>
		/// Set by Start and RunIntegrityCheck and cleared by Stop. DownSyncTree, UpdateUsage,
		/// UpdateRunningQueues and the integrity retry loops stop or skip work when it is false.
		/// </summary>
		public bool Running { get; private set; }

		/// <summary>
		/// When true, the timer-driven requests return early and every sync status reads Offline.
		/// </summary>
		public bool MaintenanceMode { get; set; }

		public Dictionary<string, int> PriorityExts { get; set; } 

		/// <summary>
		/// Gets whether an upload operation is pending.
		/// </summary>
		public bool HasUploads
		{
			get { return _uploadqueue != null && _uploadqueue.ItemCount > 0; }
		}

		/// <summary>
		/// Read by CommsQueueFinishedDownSync to decide whether to queue a CommitServerTime.
		/// RunIntegrityCheck sets it when items remain queued after a check.
		/// </summary>
		public bool ShouldCommitSyncTime { get; set; }
		#endregion

		#region P2P Event Handlers

		void P2PHandlerEnteringOnlineMode(object sender, EventArgs e)
		{
			// Only the reference is read under the read lock. A concurrent RemoveStatusEvents has
			// to wait, so the monitor cannot be cleared mid-update.
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					_statusMonitor.LanTransferOnline = true;
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}

		void P2PHandlerEnteringOfflineMode(object sender, EventArgs e)
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					_statusMonitor.LanTransferOnline = false;
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}
		#endregion

		public Socket RequestP2PDataStream(MessageCode code, PeerInfo peer, params ITransmittable[] data)
		{
			// Null when P2P is missing or stopped, so callers must fall back to server transfers.
			return _p2pHandler != null && _p2pHandler.Running ? _p2pHandler.RequestDataStream(code, peer, data) : null;
		}

		/// <summary>
		/// Broadcasts to every known peer and returns the first reply that arrives within two
		/// seconds. It returns null when P2P is off, no peers are known, or nobody answers in time.
		/// </summary>
		public P2PResponse SendP2PToAll(MessageCode code, params ITransmittable[] data)
		{
			if(_p2pHandler != null && _p2pHandler.Running)
			{
				lock(_p2pLock)
				{
					// Cleared under the lock so that a reply to an earlier broadcast cannot be
					// mistaken for an answer to this one.
					_p2pResponse = null;
				}
				// Reset after clearing, so a signal left from a previous round does not end this
				// wait at once.
				_p2pEvent.Reset();
				// With no peers the wait is skipped and the freshly cleared response, null, is
				// returned.
				if(_p2pHandler.PeerList.Length > 0)
				{
					_p2pHandler.SendMessageToAll(code, data);
					// Waits at most 2000 ms. OnDataAvailable sets the event when it stores the
					// first response.
					_p2pEvent.WaitOne(2000, false);
				}

				return _p2pResponse;
			}
			return null;
		}

		public bool QueueP2PTransfer(SyncObject transferObject, bool isBackup)
		{
			// Returns false so the caller can queue a server transfer instead when P2P is not
			// running.
			if(_p2pqueue == null || !_p2pqueue.Running)
				return false;
			// The flag travels with the object so the P2P queue knows which metadata set the file
			// belongs to.
			transferObject.IsBackup = isBackup;
			_p2pqueue.AddItem(transferObject);
			return true;
		}

		#region Synchronisation Code

		#region Timers

		private void UsageTimerElapsed(object sender, ElapsedEventArgs e)
		{
			// Timer callbacks run on pool threads, so each of these handlers may block on
			// WaitForFinish without holding up the queues.
			UpdateUsage();
		}

		private void TeamFoldersTimerElapsed(object sender, ElapsedEventArgs e)
		{
			UpdateTeamFolders(false);
		}

		private void BackupPositionTimerElapsed(object sender, ElapsedEventArgs e)
		{
			UpdateBackupPositions();
		}

		private void SyncTimerElapsed(object sender, ElapsedEventArgs e)
		{
			StartSync();
		}

		private void DownSyncDownloadsTimerElapsed(object sender, ElapsedEventArgs e)
		{
			StartDownSyncDownloads();
		}

		private void ShareTimerElapsed(object sender, ElapsedEventArgs e)
		{
			StartShareSync();
		}

		/// <summary>
		/// Queues a DownSync for a specified team folder.
		/// Blocks until finished and returns success.
		/// </summary>
		/// <param name="fileid"></param>
		/// <returns></returns>
		public bool DownSyncTree(string fileid)
		{
			try
			{
				// Reads _commsqueue without a null check, so this method relies on the briefcase
				// queue existing; any exception becomes a false result through the catch.
				if(!_commsqueue.Running || _commsqueue.IsOffline || !Running)
					return false;

				var tree = new DownSyncTreeObject(_usersession, fileid);
				QueueSyncItem(tree, true, false);
				tree.WaitForFinish(true);

				if(!tree.Success)
					_usersession.LogEvent(this, "DownSyncTreeObject failed, unable to add team folder");
				return tree.Success;
			}
			catch(Exception ex)
			{
				_usersession.LogEvent(this, ex.ToString());
				return false;
			}
		}

		private void UpdateUsage()
		{
			// Both availability flags are captured first, so the request below can go to the
			// backup comms queue when the briefcase one is unavailable.
			bool commsqueue = _commsqueue != null && _commsqueue.Running && !_commsqueue.IsOffline;
			bool backupqueue = _backupcommsqueue != null && _backupcommsqueue.Running && !_backupcommsqueue.IsOffline;

			// Returns before the try block, so a stopped handler does not rearm the usage timer.
			if(!Running)
				return;

			try
			{
				// Disabled while the request runs; the finally block rearms it even after an early
				// return or a failure.
				if(_usageTimer != null)
					_usageTimer.Enabled = false;
				if(MaintenanceMode || (!commsqueue && !backupqueue))
					return;

				var accountUsage = new GetAccountUsage(_usersession);
				// Front of the queue. isBackup is true only when the briefcase comms queue is
				// unavailable, so usage is fetched through whichever connection works.
				QueueSyncItem(accountUsage, true, !commsqueue);
				accountUsage.WaitForFinish(true);
				if(!accountUsage.Success)
					return;
				// The packed usage bytes are stored as upper-case hex, two digits per byte. For
				// example, bytes 0x0A and 0xFF become "0AFF" under the "AccountUsage" setting.
				var usage = accountUsage.Usage.Pack();
				var sb = new StringBuilder();
				foreach(var b in usage)
				{
					sb.Append(b.ToString("X2"));
				}
				_usersession.MetadataHandler.UpdateSetting("AccountUsage", sb.ToString());
			}
			finally
			{
				if(_usageTimer != null)
				{
					_usageTimer.Enabled = true;
					_usageTimer.Start();
				}
			}
		}

		private void UpdateTeamFolders(bool fromPresync)
		{
			try
			{
				// Disabled for the duration of the request and rearmed in finally, so a slow
				// permission check cannot stack up repeated runs.
				if(_teamFoldersTimer != null)
					_teamFoldersTimer.Enabled = false;
				// Return if the down sync queue is not initialised, this will only be when the user has no account
				if(!_commsqueue.Running || _commsqueue.IsOffline || MaintenanceMode)
					return;

				// FromPresync is true only when called at the end of StartPreSync, so the
				// permissions object can tell the first run apart from the periodic one.
				var sync = new DownSyncTeamFolderPermissions(_usersession){
					FromPresync = fromPresync };
				QueueSyncItem(sync, true, false);
				sync.WaitForFinish(true);
				// A timeout is only logged; the timer still rearms and the next tick tries again.
				if(sync.TimedOut)
					_usersession.LogEvent(this, "DownSyncTeamFolderPermissions object timed out");
			}
			finally
			{
				if(_teamFoldersTimer != null)
				{
					_teamFoldersTimer.Enabled = true;
					_teamFoldersTimer.Start();
				}
			}
		}

		private void UpdateBackupPositions()
		{
			try
			{
				// Return if the down sync queue is not initialised, this will only be when the user has no account
				if(!_backupcommsqueue.Running || _backupcommsqueue.IsOffline || MaintenanceMode)
					return;

				//Disable the timer and run the code
				_backupPositionTimer.Enabled = false;
				// Remaining bytes exclude what the current upload has already sent. For example,
				// 10000 remaining with the active upload at position 4000 reports 6000.
				long backupsize, backupremaining;
				_usersession.MetadataHandler.GetBackupSize(out backupsize, out backupremaining);
				if(CurrentBackupUpload != null)
				{
					backupremaining -= CurrentBackupUpload.CurrentPosition;
				}
				Debug.WriteLine("Backup Size: " + backupsize + ", Backup remaining: " + backupremaining);
				var updatebackupstats = new UpdateBackupStats(_usersession, backupsize, backupremaining);
				// Sent on the backup comms queue at the front, since the statistics concern backup
				// only.
				QueueSyncItem(updatebackupstats, true, true);
				updatebackupstats.WaitForFinish(true);
				if(updatebackupstats.TimedOut)
					_usersession.LogEvent(this, "UpdateBackupStats object timed out");
			}
			finally
			{
				//reenable the timer
				_backupPositionTimer.Interval = _usersession.Config.BackupPositionInterval;
				_backupPositionTimer.Enabled = true;
				_backupPositionTimer.Start();
			}
		}

		private void StartDownSyncDownloads()
		{
			try
			{
				// If any briefcase transfer queue is missing, stopped or offline, a transfer
				// server lookup runs first so the queues can reconnect before the batch is
				// considered.
				if(_downloadqueue == null || !_downloadqueue.Running || _downloadqueue.IsOffline || _uploadqueue == null || !_uploadqueue.Running || _uploadqueue.IsOffline)
				{
					GetTransferServer();
				}

				// A new batch is requested only when the download queue is empty, so batches do
				// not pile up behind unfinished downloads.
				if(_uploadqueue == null || !_uploadqueue.Running || _downloadqueue == null || !_downloadqueue.Running || _downloadqueue.ItemCount > 0 || MaintenanceMode)
					return;

				_downloadtimer.Enabled = false;
				// LastDownload from the config is the starting point, so only changes since the
				// last committed download time are listed.
				var dsdownloads = new DownSyncDownloads(_usersession, _usersession.Config.LastDownload);
				// Errors are cleared before the batch, so the finished event's error flag reflects
				// only this batch.
				_downloadqueue.ResetErrors();
				QueueDownloadSyncItem(dsdownloads, false);
				dsdownloads.WaitForFinish(true);
				// A timed-out request is aborted so it does not complete later and overlap the
				// next batch.
				if(dsdownloads.TimedOut)
				{
					dsdownloads.Abort();
					_usersession.LogEvent(this, "DownSyncDownloads object timed out");
				}
			}
			finally
			{
				// Rearmed whatever happened above, including every early return, so polling
				// continues.
				_downloadtimer.Enabled = true;
				_downloadtimer.Start();
			}
		}

		private void StartSync()
		{
			try
			{
				DownSync.DownSync downsync;
				lock(_syncLock)
				{
					// A downsync starts only on a running, online queue with no downward item
					// queued, requeued or in progress, and outside maintenance mode. Otherwise the
					// tick is skipped and the finally block rearms the timer.
					if(!_commsqueue.Running || _commsqueue.DownCount > 0 || _commsqueue.IsOffline || _commsqueue.RequeuedDownSyncs || _commsqueue.InProcess || (_commsqueue.CurrentItem != null && _commsqueue.CurrentItem.Direction == SyncDirection.Down) || MaintenanceMode)
						return;

					_synctimer.Enabled = false;
					// An empty LastDownSync means no downsync has been committed yet, so SyncStart
					// is used as the starting point.
					downsync = new DownSync.DownSync(_usersession, _usersession.Config.LastDownSync.Length == 0 ? _usersession.Config.SyncStart : _usersession.Config.LastDownSync);
				}
				// Clearing errors before queueing lets CommsQueueFinishedDownSync judge this pass
				// alone when deciding whether to commit the time.
				_commsqueue.ResetErrors();
				QueueSyncItem(downsync, true, false);
				downsync.WaitForFinish(true);
				if(downsync.TimedOut)
				{
					// Aborted on timeout so a late-finishing downsync cannot run alongside the
					// next one.
					downsync.Abort();
					_usersession.LogEvent(this, "DownSync object timed out");
				}
			}
			finally
			{
				_synctimer.Enabled = true;
				_synctimer.Start();
			}
		}

		private void StartShareSync()
		{
			try
			{
				DownSyncShares dsshares;
				lock(_syncLock)
				{
					// Uses the same guard as StartSync, so share downsyncs never overlap a regular
					// downsync.
					if(!_commsqueue.Running || _commsqueue.DownCount > 0 || _commsqueue.IsOffline || _commsqueue.RequeuedDownSyncs || _commsqueue.InProcess || (_commsqueue.CurrentItem != null && _commsqueue.CurrentItem.Direction == SyncDirection.Down) || MaintenanceMode)
						return;
					_sharetimer.Enabled = false;
					// When no share position is stored, a new eight-byte array is passed as the
					// starting point.
					dsshares = new DownSyncShares(_usersession, _usersession.Config.LastDownSyncShares.Length == 0 ? new byte[8] : _usersession.Config.LastDownSyncShares);
				}
				QueueSyncItem(dsshares, true, false);
				dsshares.WaitForFinish(true);
			}
			finally
			{
				_sharetimer.Enabled = true;
				_sharetimer.Start();
			}
		}

		private void GetTransferServer()
		{
			_usersession.SystemTools.SetThreadName("Pool (Get Transfer Server)");
			// The lock makes concurrent callers (timer ticks, offline events, Start, integrity
			// restart) take turns; each checks the config again after getting in.
			lock(_transferLock)
			{
				// No transfer setup is attempted when transfers are disabled or the coordinator
				// reports everything interrupted.
				if(_usersession.Config.DisableTransfer || _usersession.Coordinator.AllInterrupted)
					return;

				// A configured address skips the server lookup; otherwise the endpoint is
				// requested from the server each time.
				if(_usersession.Config.TransferServerAddress.IsNullOrEmpty())
				{
					var server = new GetTransferServer(_usersession);
					// Without either comms queue there is no connection to ask, so the lookup is
					// abandoned.
					if(_commsqueue == null && _backupcommsqueue == null)
						return;
					_usersession.RebuildChangeStack(false);
					// Goes to the backup comms queue only when the briefcase queue does not exist.
					QueueSyncItem(server, true, _commsqueue == null);
					server.WaitForFinish(false);
					// A missing server or a port of 0 means the lookup failed; the queues stay as
					// they were until the next trigger.
					if(server.Server == null || server.Port == 0)
						return;

					StartTransferQueues(server.Server, server.Port);
				}
				else
				{
					StartTransferQueues(_usersession.Config.TransferServerAddress, _usersession.Config.TransferServerPort);
				}
			}
		}

		private void StartTransferQueues(string server, int port)
		{
			_usersession.LogEvent(this, "Connecting to transfer server on " + server + ":" + port);
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					_statusMonitor.DownloadsOnline = true;
					_statusMonitor.UploadsOnline = true;
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
			// Each queue gets the new endpoint whether running or not, and is started only if
			// stopped, so a reconnect reuses the queue objects.
			if(_uploadqueue != null)
			{
				_usersession.LogEvent(this, "Changing transfer end point to " + server + ":" + port);
				_uploadqueue.SetServer(server, port);
				if(!_uploadqueue.Running)
					_uploadqueue.Start();
			}

			if(_backupuploadqueue != null)
			{
				_usersession.LogEvent(this, "Changing transfer end point to " + server + ":" + port);
				_backupuploadqueue.SetServer(server, port);
				if(!_backupuploadqueue.Running)
					_backupuploadqueue.Start();
			}

			if(_downloadqueue != null)
			{
				_downloadqueue.SetServer(server, port);
				if(!_downloadqueue.Running)
					_downloadqueue.Start();
				// Reconnecting the download queue puts the download timer back to its default
				// interval, undoing any back-off.
				ResetDownloadInterval();
			}

			if(_backupdownloadqueue != null)
			{
				_backupdownloadqueue.SetServer(server, port);
				if(!_backupdownloadqueue.Running)
					_backupdownloadqueue.Start();
			}

			if(_infoqueue != null)
			{
				_infoqueue.SetServer(server, port);
				if(!_infoqueue.Running)
					_infoqueue.Start();
			}

			// Priorities are reloaded after the queues are connected; the result is discarded
			// here, while Start and RePrioritize store it in PriorityExts.
			_usersession.LoadPriority();
		}

		private void SetupBackupQueues()
		{
			// Setup backup hash queue
			_backuphashqueue = new HashQueue(_usersession);
			_backuphashqueue.OnBeginHash += BackupHashQueueOnOnBeginHash;
			_backuphashqueue.OnEndHash += BackupHashQueueOnOnEndHash;
			_backuphashqueue.OnProgressChanged += BackupHashQueueOnOnProgressChanged;

			//Setup backup communication queue
			_backupcommsqueue = new CommunicationQueue(_usersession, true);
			_backupcommsqueue.OnAuthenticationFail += CommsQueueAuthenticationFailedHandler;
			_backupcommsqueue.OnAuthenticationRequired += CommsQueueAuthenticationRequiredHandler;
			_backupcommsqueue.OnBeginSyncingItem += BackupCommsQueueBeginSyncingItemHandler;
			_backupcommsqueue.OnControlCommand += CommsQueueControlCommandHandler;
			_backupcommsqueue.OnEndSyncingItem += BackupCommsQueueEndSyncingItemHandler;
			_backupcommsqueue.OnEnteringOfflineMode += CommsQueueEnteringOfflineModeHandler;
			_backupcommsqueue.OnEnteringOnlineMode += CommsQueueEnteringOnlineModeHandler;

			//Setup backup upload queue
			_backupuploadqueue = new TransferQueue(_usersession, true, SyncDirection.Up);
			// The backup upload queue keeps its insertion order and turns on the time filter,
			// unlike the briefcase upload queue.
			_backupuploadqueue.ReorderQueue = false;
			_backupuploadqueue.EnableTimeFilter = true;
			_backupuploadqueue.OnAuthenticationFail += CommsQueueAuthenticationFailedHandler;
			_backupuploadqueue.OnAuthenticationRequired += CommsQueueAuthenticationRequiredHandler;
			_backupuploadqueue.OnBeginSyncingItem += BackupUploadQueueBeginSyncingItemHandler;
			_backupuploadqueue.OnEndSyncingItem += BackupUploadQueueEndSyncingItemHandler;
			_backupuploadqueue.OnEnteringOfflineMode += TransferQueueEnteringOfflineModeHandler;
			_backupuploadqueue.OnEnteringOnlineMode += TransferQueueEnteringOnlineModeHandler;

			//Setup backup download queue
			_backupdownloadqueue = new TransferQueue(_usersession, true, SyncDirection.Down);
			_backupdownloadqueue.OnAuthenticationFail += CommsQueueAuthenticationFailedHandler;
			_backupdownloadqueue.OnAuthenticationRequired += CommsQueueAuthenticationRequiredHandler;
			_backupdownloadqueue.OnEnteringOfflineMode += TransferQueueEnteringOfflineModeHandler;
			_backupdownloadqueue.OnEnteringOnlineMode += TransferQueueEnteringOnlineModeHandler;

			//Setup Backup position update
			_backupPositionTimer = new System.Timers.Timer
			{
				Interval = _usersession.Config.BackupPositionInterval,
				AutoReset = false
			};
			// This timer is stored in _backupPositionTimer, but when called from the constructor
			// it is replaced right after.
			_backupPositionTimer.Elapsed += BackupPositionTimerElapsed;
		}

		/// <summary>
		/// Takes entries from the stack once they are old enough and queues the matching sync objects.
		/// </summary>
		private void StackThreadWorker()
		{
			// The loop runs until Stop clears _stackRunning. Each pass either waits or takes
			// exactly one entry.
			_usersession.SystemTools.SetThreadName("Synchronisation Handler Stack");
			while(_stackRunning)
			{
				try
				{
					StackEntry entry;
					lock(_stack)
					{
						// Sleeps up to 5000 ms when empty. AddEntryToStack pulses on the first
						// entry, and Stop pulses to end the loop.
						if(_stack.Count == 0)
							Monitor.Wait(_stack, 5000);

						// Still empty after the wait, which means a timeout or a shutdown pulse,
						// so the loop rechecks _stackRunning.
						if(_stack.Count == 0)
							continue;

						// Negative while the oldest entry is younger than StackWorkerDelay. For
						// example, with a 2000 ms delay and an entry added 500 ms ago the value is
						// -1500, so the worker waits 1500 ms and checks again.
						var msElapsed = (DateTime.Now - _stack.Peek().Added).TotalMilliseconds - _usersession.Config.StackWorkerDelay;
						if(msElapsed < 0)
						{
							// Waiting on the monitor releases the lock, so new entries can be
							// added during the delay and a pulse wakes the worker early.
							Monitor.Wait(_stack, (int)Math.Ceiling(Math.Abs(msElapsed)));
							continue;
						}

						// Only the head is examined, so entries are handled strictly in arrival
						// order even if a later one is already old enough.
						entry = _stack.Dequeue();
					}
					if(entry == null)
						continue;

					GardaliaFileData fileData = entry.FileData;
					ChangeType type = entry.Type;
					SyncObject syncObject = null;

					switch(type)
					{
						case ChangeType.Create:
							// Each change type maps to a file or a folder variant, chosen by the
							// entry's FileData.Type.
							syncObject = fileData.Type == FileType.File ? new FileCreateObject(_usersession, fileData.Id) : (SyncObject)new FolderCreateObject(_usersession, fileData.Id);
							break;
						case ChangeType.Delete:
							syncObject = fileData.Type == FileType.File ? new FileDeleteObject(_usersession, fileData.Id) : (SyncObject)new FolderDeleteObject(_usersession, fileData.Id);
							break;
						case ChangeType.Rename:
							syncObject = fileData.Type == FileType.File ? new FileRenameObject(_usersession, fileData.Id) : (SyncObject)new FolderRenameObject(_usersession, fileData.Id);
							break;
						case ChangeType.Update:
							// An update on an item whose change log still holds a Create is
							// dropped, because the pending create will send the item's current
							// state.
							if(fileData.ChangeLogContains(ChangeType.Create))
								break;
							syncObject = fileData.Type == FileType.File ? new UpdateFileObject(_usersession, fileData.Id) : (SyncObject)new UpdateFolderObject(_usersession, fileData.Id);
							break;
						case ChangeType.Move:
							syncObject = fileData.Type == FileType.File ? new FileMoveObject(_usersession, fileData.Id) : (SyncObject)new FolderMoveObject(_usersession, fileData.Id);
							break;
						case ChangeType.Contents:
							// Contents, Upload and Duplicate changes apply only to files; for
							// folders syncObject stays null and the entry is discarded.
							syncObject = fileData.Type == FileType.File ? new FileContentsChangeObject(_usersession, fileData.Id, fileData.Path) : null;
							break;
						case ChangeType.Upload:
							syncObject = fileData.Type == FileType.File ? new DirectUploadChangeObject(_usersession, fileData.Id, fileData.Path) : null;
							break;
						case ChangeType.Duplicate:
							syncObject = fileData.Type == FileType.File ? new FileDuplicateObject(_usersession, fileData.Id, fileData.Path) : null;
							break;
					}
					if(syncObject != null)
					{
						// Wrapped in a SyncItem and appended (not placed at the front) on the
						// briefcase or backup comms queue, according to the file's Backup flag.
						QueueSyncItem(new SyncItem(syncObject), false, fileData.Backup);
					}
				}
				catch(Exception ex)
				{
					// Any failure is logged and the loop carries on with the next entry, so one
					// bad change cannot stop the worker.
					_usersession.LogEvent(this, ex.ToString());
				}
			}
		}

		/// <summary>
		/// Queues a conflict resolution object on the relevant queue.
		/// </summary>
		/// <param name="conflict"></param>
		private void QueueConflictResolution(Conflict conflict)
		{
			// Placed at the front of the queue matching the conflict's backup flag, so the
			// resolution runs before routine items.
			var op = new ConflictResolutionObject(_usersession, conflict);
			QueueSyncItem(op, true, conflict.IsBackup);
		}

		/// <summary>
		/// Queues a data conflict resolution object on the relevant queue.
		/// </summary>
		/// <param name="conflict"></param>
		private void QueueDataConflictResolution(Conflict conflict)
		{
			var op = new DataConflictResolutionObject(_usersession, conflict);
			QueueSyncItem(op, true, conflict.IsBackup);
		}

		/// <summary>
		/// Find a transfer by a path of a local file that is currently being transferred.
		/// The transfer is removed from all queues.
		/// </summary>
		/// <param name="path"></param>
		private void AbortDownloadByPath(string path, bool fromFilesystem)
		{
			// Aborts on every running download-side queue, including P2P, since the same path
			// could be in any of them.
			if(_downloadqueue != null && _downloadqueue.Running)
				_downloadqueue.AbortByPath(path, fromFilesystem);

			if(_backupdownloadqueue != null && _backupdownloadqueue.Running)
				_backupdownloadqueue.AbortByPath(path, fromFilesystem);

			if(_p2pqueue != null && _p2pqueue.Running)
				_p2pqueue.AbortByPath(path, fromFilesystem);
		}

		#region Queue creation methods

		/// <summary>
		/// Queues a file for hash
		/// </summary>
		/// <param name="fileData"></param>
		public void QueueForHash(GardaliaFileData fileData)
		{
			// Size used to order hashing in the hash queue.
			long size;
			// For a pending Upload the bytes come from the file named by the change's OldName, so
			// the size is read from that file on disk instead of from metadata.
			if(fileData.ChangeLogContains(ChangeType.Upload))
			{
				var c = fileData.FindFirstChangeType(ChangeType.Upload);
				var f = _usersession.SystemTools.UnicodePathTools.GetFileInfo(c.OldName);
				size = f.Length;
			}
			else
			{
				size = _usersession.MetadataHandler.GetFileSize(fileData, true);
			}
			// Briefcase files go to the briefcase hash queue and backup files to the backup hash
			// queue; a file whose matching queue is missing or stopped is not hashed.
			if(_briefcasehashqueue != null && _briefcasehashqueue.Running && !fileData.Backup)
			{
				_briefcasehashqueue.QueueItem(fileData.Id, size);
			}
			else if(_backuphashqueue != null && _backuphashqueue.Running && fileData.Backup)
			{
				// With VSS on and folder watchers off, a backup file is hashed only if RemoveItem
				// on the backup upload queue returns true for its id; otherwise the method returns
				// without queueing.
				if(!_usersession.Config.VSSDisabled && fileData.Backup && !_usersession.Config.FolderWatchersEnabled && !_backupuploadqueue.RemoveItem(fileData.Id))
					return;
				_backuphashqueue.QueueItem(fileData.Id, size);
			}
		}

		public bool ShouldClearUpload(GardaliaFileData fileData, long size)
		{
			// True only when ClearUpload is configured and ShouldDownloadFile says the file should
			// not be kept locally.
			return _usersession.Config.ClearUpload && !ShouldDownloadFile(fileData, size);
		}

		/// <summary>
		/// Increases the interval between share downloads to try to prevent a huge backlog or share downsyncs.
		/// </summary>
		public void IncreaseShareInterval()
		{
			SetShareInterval(_usersession.Config.IncreaseShareInterval());
		}

		public void SetShareInterval(double intervalInMilliseconds)
		{
			// Has no effect when the share timer does not exist. Setting Interval on an enabled
			// System.Timers.Timer restarts its countdown.
			if(_sharetimer != null)
				_sharetimer.Interval = intervalInMilliseconds;
		}

		/// <summary>
		/// Resets share downsync interval if we managed to downsync a share successfully.
		/// </summary>
		public void ResetShareInterval()
		{
			SetShareInterval(_usersession.Config.ResetShareInterval());
		}

		/// <summary>
		/// Increases the interval between downsyncs to try to allieviate issues when under heavy load.
		/// </summary>
		public void IncreaseSyncInterval()
		{
			SetSyncInterval(_usersession.Config.IncreaseSyncInterval());
		}

		public void DecreaseSyncInterval()
		{
			SetSyncInterval(_usersession.Config.DecreaseSyncInterval());
		}

		public void SetSyncInterval(double intervalInMilliseconds)
		{
			// The config methods compute and store the new interval; this only applies it to the
			// timer, which may not exist.
			if(_synctimer != null)
				_synctimer.Interval = intervalInMilliseconds;
		}

		/// <summary>
		/// Resets the interval to the default value. This should be called after a successful downsync with no requeued items.
		/// </summary>
		public void ResetSyncInterval()
		{
			SetSyncInterval(_usersession.Config.ResetSyncInterval());
		}

		/// <summary>
		/// Increases the interval between downloads to try to allieviate issues when under heavy load.
		/// </summary>
		public void IncreaseDownloadInterval()
		{
			SetDownloadInterval(_usersession.Config.IncreaseDownloadInterval());
		}

		public void SetDownloadInterval(double intervalInMilliseconds)
		{
			// Has no effect on a handler without an L drive, where the download timer is never
			// created.
			if(_downloadtimer != null)
				_downloadtimer.Interval = intervalInMilliseconds;
		}

		/// <summary>
		/// Resets the interval to the default value. This should be called after a successful downsync with no requeued items.
		/// </summary>
		public void ResetDownloadInterval()
		{
			SetDownloadInterval(_usersession.Config.ResetDownloadInterval());
		}

		/// <summary>
		/// This should only be needed in situations where we are constructing a hierarchy within the message.
		/// </summary>
		/// <param name="syncObject"></param>
		/// <param name="isBackup"></param>
		public void QueueSyncItemNoChecks(SyncObject syncObject, bool isBackup)
		{
			// The flag is set before routing, so even an item completed unqueued carries the right
			// value.
			syncObject.IsBackup = isBackup;
			// If we are queueing a normal item and we're offline
			if(!isBackup && _commsqueue == null)
			{
				(syncObject as ICompletable)?.Complete();
				_usersession.LogEvent(this, "Cannot queue " + syncObject.GetType() + " because comms queue is offline");
			}
			// If we are queueing a backup item and the backup client is not enabled
			else if(isBackup && _backupcommsqueue == null)
			{
				(syncObject as ICompletable)?.Complete();
				_usersession.LogEvent(this, "Cannot queue " + syncObject.GetType() + " because backupcomms queue is offline");
			}
			else
			{
				if(!isBackup)
				{
					// AddItemNoChecks skips the checks that AddItem performs.
					_commsqueue.AddItemNoChecks(syncObject);
				}
				else
				{
					_backupcommsqueue.AddItemNoChecks(syncObject);
				}
			}
		}

		/// <summary>
		/// This should only be needed in situations where we are constructing a hierarchy within the message.
		/// </summary>
		/// <param name="syncObjects"></param>
		/// <param name="isBackup"></param>
		public void QueueSyncItemBatch(SyncObject[] syncObjects, bool isBackup)
		{
			// If we are queueing a normal item and we're offline
			if(!isBackup && _commsqueue == null)
			{
				// Unlike the single-item paths, a refused batch is only logged; its items are not
				// completed.
				_usersession.LogEvent(this, "Cannot queue " + syncObjects.Length + " sync items because comms queue is offline");
			}
			// If we are queueing a backup item and the backup client is not enabled
			else if(isBackup && _backupcommsqueue == null)
			{
				_usersession.LogEvent(this, "Cannot queue " + syncObjects.Length + " sync items because backup comms queue is offline");
			}
			else
			{
				if(!isBackup)
				{
					// Queued in one call, so the items enter the queue together and in array
					// order.
					_commsqueue.AddItemBatch(syncObjects);
				}
				else
				{
					_backupcommsqueue.AddItemBatch(syncObjects);
				}
			}
		}

		/// <summary>
		/// // Queues an item to the info queue
		/// </summary>
		/// <param name="syncObject"></param>
		/// <param name="isBackup"></param>
		public void ReQueueInfoItem(SyncObject syncObject, bool isBackup)
		{
			syncObject.IsBackup = isBackup;
			// Used by info items that need another attempt. The queue decides where the item goes
			// back in.
			_infoqueue.ReQueueItem(syncObject);
		}

		/// <summary>
		/// // Queues an item to the info queue
		/// </summary>
		/// <param name="syncObject"></param>
		/// <param name="next"></param>
		/// <param name="isBackup"></param>
		public void QueueInfoItem(SyncObject syncObject, bool next, bool isBackup)
		{
			syncObject.IsBackup = isBackup;
			// If for some reason the comm queue is null (we're offline.) just return.
			if(_infoqueue == null)
			{
				(syncObject as ICompletable)?.Complete();
				_usersession.LogEvent(this, "Cannot queue " + syncObject.GetType() + " because info queue is offline");
			}
			else
			{
				// next puts the item at the front, ahead of anything already waiting.
				if(next)
				{
					_infoqueue.AddItemNext(syncObject);
				}
				else
				{
					_infoqueue.AddItem(syncObject);
				}
			}
		}

		/// <summary>
		/// // Queues an item to the info queue to the next recurring position
		/// </summary>
		/// <param name="syncObject"></param>
		/// <param name="isBackup"></param>
		public void ReQueue(SyncObject syncObject, bool isBackup)
		{
			syncObject.IsBackup = isBackup;
			// Dropped without logging when the matching comms queue does not exist.
			if(!isBackup && _commsqueue != null)
				_commsqueue.ReQueueItem(syncObject);
			else if(isBackup && _backupcommsqueue != null)
				_backupcommsqueue.ReQueueItem(syncObject);
		}

		/// <summary>
		/// // Queues a new transfer sync item.
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="isBackup"></param>
		public void QueueDownloadSyncItem(SyncObject obj, bool isBackup)
		{
			obj.IsBackup = isBackup;
			// The transfer methods throw when the selected queue is missing, unlike QueueSyncItem,
			// which completes and logs.
			if(!isBackup && _downloadqueue != null)
			{
				_downloadqueue.AddItem(obj);
			}
			else if(isBackup && _backupdownloadqueue != null)
			{
				_backupdownloadqueue.AddItem(obj);
			}
			else
			{
				throw new Exception("Queue was not instantiated. Could not queue download sync item.");
			}
		}

		/// <summary>
		/// // Queues a new transfer sync item.
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="isBackup"></param>
		public void ReQueueDownloadSyncItem(SyncObject obj, bool isBackup)
		{
			obj.IsBackup = isBackup;
			if(!isBackup && _downloadqueue != null)
			{
				_downloadqueue.ReQueueItem(obj);
			}
			else if(isBackup && _backupdownloadqueue != null)
			{
				_backupdownloadqueue.ReQueueItem(obj);
			}
			else
			{
				throw new Exception("Queue was not instantiated. Could not queue download sync item.");
			}
		}

		/// <summary>
		/// // Queues a new upload sync item.
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="isBackup"></param>
		public void QueueUploadSyncItem(SyncObject obj, bool isBackup)
		{
			obj.IsBackup = isBackup;
			if(!isBackup && _uploadqueue != null)
			{
				_uploadqueue.AddItem(obj);
			}
			else if(isBackup && _backupuploadqueue != null)
			{
				_backupuploadqueue.AddItem(obj);
			}
			else
			{
				throw new Exception("Queue was not instantiated. Could not queue upload sync item.");
			}
		}

		public void QueueUploads(SyncObject[] transferObjects, bool isBackup)
		{
			if(!isBackup && _uploadqueue != null)
			{
				// The whole array goes to one queue in a single call.
				_uploadqueue.AddItemBatch(transferObjects);
			}
			else if(isBackup && _backupuploadqueue != null)
			{
				_backupuploadqueue.AddItemBatch(transferObjects);
			}
			else
			{
				throw new Exception("Queue was not instantiated. Could not queue uploads.");
			}
		}

		/// <summary>
		///  // Queues a new transfer sync item to the top of the queue.
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="isBackup"></param>
		public void ReQueueUploadSyncItem(SyncObject obj, bool isBackup)
		{
			obj.IsBackup = isBackup;
			if(!isBackup && _uploadqueue != null)
			{
				_uploadqueue.ReQueueItem(obj);
			}
			else if(isBackup && _backupuploadqueue != null)
			{
				_backupuploadqueue.ReQueueItem(obj);
			}
			else
			{
				throw new Exception("Queue was not instantiated. Could not queue upload sync item.");
			}
		}

		/// <summary>
		/// Queues a new transfer sync item without performing unnecessary checks.
		/// </summary>
		/// <param name="transferObject"></param>
		/// <param name="isBackup"></param>
		public void QueueTransfer(SyncObject transferObject, bool isBackup)
		{
			// Anything not marked Up, including Down and other directions, is treated as a
			// download.
			if(transferObject.Direction == SyncDirection.Up)
			{
				QueueUploadSyncItem(transferObject, isBackup);
			}
			else
			{
				QueueDownloadSyncItem(transferObject, isBackup);
			}
		}

		public void ReQueueTransfer(SyncObject transferObject, bool isBackup)
		{
			if(transferObject.Direction == SyncDirection.Up)
			{
				ReQueueUploadSyncItem(transferObject, isBackup);
			}
			else
			{
				ReQueueDownloadSyncItem(transferObject, isBackup);
			}
		}

		public bool QueueTransferNext(SyncObject transferObject, bool isBackup)
		{
			// Returns false instead of throwing, logging which queue is missing, so callers such
			// as QueueForDownloadNext can fall back to searching the queue.
			transferObject.IsBackup = isBackup;
			if(transferObject.Direction == SyncDirection.Up)
			{
				if(!isBackup && _uploadqueue != null)
					return _uploadqueue.AddItemNext(transferObject as IDataTransferObject);
				if(!isBackup)
				{
					_usersession.LogEvent(this, "Upload queue is null");
					return false;
				}
				if(_backupuploadqueue != null)
				{
					return _backupuploadqueue.AddItemNext(transferObject as IDataTransferObject);
				}

				_usersession.LogEvent(this, "BackupUpload queue is null");
				return false;
			}
			if(!isBackup && _downloadqueue != null)
			{
				return _downloadqueue.AddItemNext(transferObject as IDataTransferObject);
			}
			if(!isBackup)
			{
				_usersession.LogEvent(this, "Download queue is null");
				return false;
			}
			if(_backupdownloadqueue != null)
			{
				return _backupdownloadqueue.AddItemNext(transferObject as IDataTransferObject);
			}

			_usersession.LogEvent(this, "Backup Download queue is null");
			return false;
		}

		/// <summary>
		/// // Queues a sync item. Supports non-monitored directories like My Computer
		/// </summary>
		/// <param name="syncObject"></param>
		/// <param name="next"></param>
		/// <param name="isBackup"></param>
		public void QueueSyncItem(SyncObject syncObject, bool next, bool isBackup)
		{
			// Set before the null checks, so an item completed unqueued still reports the queue it
			// was meant for.
			syncObject.IsBackup = isBackup;
			// If for some reason the comm queue is null (we're offline.) just return.
			if(!isBackup && _commsqueue == null)
			{
				(syncObject as ICompletable)?.Complete();
				_usersession.LogEvent(this, "Cannot queue " + syncObject.GetType() + " because comms queue is offline");
				return;
			}
			if(isBackup && _backupcommsqueue == null)
			{
				(syncObject as ICompletable)?.Complete();
				_usersession.LogEvent(this, "Cannot queue " + syncObject.GetType() + " because backupcomms queue is offline");
				return;
			}
			// next puts the item at the front of its comms queue; the blocking request methods use
			// this so interactive calls are not stuck behind routine work.
			if(next && !isBackup)
			{
				_commsqueue.AddItemNext(syncObject);
			}
			else if(next)
			{
				_backupcommsqueue.AddItemNext(syncObject);
			}
			else if(!isBackup)
			{
				_commsqueue.AddItem(syncObject);
			}
			else
			{
				_backupcommsqueue.AddItem(syncObject);
			}
		}


		public void QueueDownloads(SyncObject[] transferObjects, bool isBackup)
		{
			// Same routing as QueueUploads, throwing when the selected download queue is missing.
			if(!isBackup && _downloadqueue != null)
			{
				_downloadqueue.AddItemBatch(transferObjects);
			}
			else if(isBackup && _backupdownloadqueue != null)
			{
				_backupdownloadqueue.AddItemBatch(transferObjects);
			}
			else
			{
				throw new Exception("Queue was not instantiated. Could not queue downloads.");
			}
		}
		#endregion Queue

		#region Queue Events

		#region CommunicationQueues

		/// <summary>
		/// Picks the first matching state. Maintenance or any offline comms queue gives Offline,
		/// downward-only work gives DownSync, upward-only work gives UpSync, and one queue holding
		/// both gives Both. For example, briefcase Down 2 and Up 0 with no backup queue gives
		/// DownSync. When nothing matches, the previous state is kept.
		/// </summary>
		private void CommsQueueBeginSyncingItemHandler(CommunicationQueue sender, ICommunicationObject commobject)
		{
			// Set our global state to synchronising, whether up/down/both
			if(MaintenanceMode)
				_syncstate = SyncState.Offline;
			else if(_commsqueue != null && _commsqueue.IsOffline)
				_syncstate = SyncState.Offline;
			else if(_backupcommsqueue != null && _backupcommsqueue.IsOffline)
				_syncstate = SyncState.Offline;
			else if(((_commsqueue != null && _commsqueue.DownCount > 0) || (_backupcommsqueue != null && _backupcommsqueue.DownCount > 0)) && (_commsqueue == null || _commsqueue.UpCount == 0) && (_backupcommsqueue == null || _backupcommsqueue.UpCount == 0))
				_syncstate = SyncState.DownSync;
			else if(((_commsqueue != null && _commsqueue.UpCount > 0) || (_backupcommsqueue != null && _backupcommsqueue.UpCount > 0)) && (_commsqueue == null || _commsqueue.DownCount == 0) && (_backupcommsqueue == null || _backupcommsqueue.DownCount == 0))
				_syncstate = SyncState.UpSync;
			else if((_commsqueue != null && _commsqueue.DownCount > 0 && _commsqueue.UpCount > 0) || (_backupcommsqueue != null && _backupcommsqueue.DownCount > 0 && _backupcommsqueue.UpCount > 0))
				_syncstate = SyncState.Both;
		}

		/// <param name="sender"></param>
		/// <param name="commobject"></param>
		private void CommsQueueEndSyncingItemHandler(CommunicationQueue sender, ICommunicationObject commobject)
		{
			// Uses the same precedence as the begin handler, but falls through to InSync, so
			// finishing the last item clears the busy state.
			if(MaintenanceMode)
				_syncstate = SyncState.Offline;
			else if(_commsqueue != null && _commsqueue.IsOffline)
				_syncstate = SyncState.Offline;
			else if(_backupcommsqueue != null && _backupcommsqueue.IsOffline)
				_syncstate = SyncState.Offline;
			else if(((_commsqueue != null && _commsqueue.DownCount > 0) || (_backupcommsqueue != null && _backupcommsqueue.DownCount > 0)) && (_commsqueue == null || _commsqueue.UpCount == 0) && (_backupcommsqueue == null || _backupcommsqueue.UpCount == 0))
				_syncstate = SyncState.DownSync;
			else if(((_commsqueue != null && _commsqueue.UpCount > 0) || (_backupcommsqueue != null && _backupcommsqueue.UpCount > 0)) && (_commsqueue == null || _commsqueue.DownCount == 0) && (_backupcommsqueue == null || _backupcommsqueue.DownCount == 0))
				_syncstate = SyncState.UpSync;
			else if((_commsqueue != null && _commsqueue.DownCount > 0 && _commsqueue.UpCount > 0) || (_backupcommsqueue != null && _backupcommsqueue.DownCount > 0 && _backupcommsqueue.UpCount > 0))
				_syncstate = SyncState.Both;
			else
				_syncstate = SyncState.InSync;

			// Insert into list
			if((commobject.Direction != SyncDirection.Up && commobject.Direction != SyncDirection.Down) || string.IsNullOrEmpty(commobject.DisplayName))
				return;

			// If the list is too big then trim some off
			lock(_lastCommsOperations)
			{
				// With more than 300 entries the tail beyond index 299 is removed before the new
				// entry is inserted at index 0.
				if(_lastCommsOperations.Count > 300)
				{
					int sizeToRemove = _lastCommsOperations.Count - 300;
					_lastCommsOperations.RemoveRange(300, sizeToRemove);
				}
				// Formatted as day, month, year and 24-hour time, then the item's display name,
				// for the status monitor's history view.
				_lastCommsOperations.Insert(0, string.Format("{0:dd/MM/yyyy HH:mm:ss} {1}", DateTime.Now, commobject.DisplayName));
			}
			// Advances the pre-sync panel, which exists only while StartPreSync runs, using the
			// sender's remaining count.
			_presyncpanel?.CompleteItem(sender.ItemCount);

			// The "sync finished" notice waits until both comms queues are empty, then clears the
			// flag so it shows only once.
			if(_alertonempty && sender.ItemCount == 0)
			{
				if(_backupcommsqueue == null || _backupcommsqueue.ItemCount == 0)
				{
					_alertonempty = false;
					_usersession.NotificationManager.ShowNotification(_usersession.GetResourceString("IntegrityCheck_SyncFinished"), ToolTipIcon.Info);
				}
			}
		}

		private void CommsQueueFinishedDownSync(bool witherrors, SyncObject lastSyncMsg)
		{
			// Held so this decision cannot interleave with StartSync or StartShareSync checking
			// the queue and queueing a new downsync.
			lock(_syncLock)
			{
				// Errors or unresolved conflicts leave every stored time untouched, so the next
				// pass starts again from the same point.
				if(witherrors)
				{
					_usersession.LogEvent(this, "Finished down sync with errors, not committing");
				}
				else if(_usersession.HasConflicts)
				{
					_usersession.LogEvent(this, "Finished down sync with conflicts, not committing");
				}
				else
				{
					// A pending PreSyncTime means this downsync finished the first full pull. The
					// config is marked done and any StartPreSync waiter is released as complete.
					if(_usersession.Config.PreSyncTime.Length != 0)
					{
						_usersession.Config.SetFinishedPreSync();
						if(_presyncevent != null)
						{
							_presynccomplete = true;
							_presyncevent.Set();
						}
					}
					else if(_usersession.Config.IntegritySyncTime.Length != 0 && _commitintegritytime)
					{
						// The integrity sync time is committed only when RunIntegrityCheck passed
						// both phases and set _commitintegritytime.
						_usersession.Config.SetFinishedIntegritySync();
					}

					// Only commit the new time if the previous sync didn't have to resync items.
					if(lastSyncMsg == null || (lastSyncMsg.GetType() != typeof(CommitServerTime) && lastSyncMsg.GetType() != typeof(IntegrityCheckStream)))
					{
						/*
						 * If we don't manage to get the server time then try again, if that fails use client time.
						 * This is useful in situations where we're relying on all newly modified files being downloaded after
						 * a sync, such as if we're fast forwarding after a network interuption.
						 */
						if(ShouldCommitSyncTime)
						{
							// Placed at the front of the briefcase comms queue. When it completes,
							// the next finished event sees it as the last message and does not
							// queue another commit.
							var commitST = new CommitServerTime(_usersession, ServerTimeType.Sync);
							QueueSyncItem(commitST, true, false);
						}
					}
				}
			}
		}

		private void CommsQueueEnteringOfflineModeHandler()
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					_statusMonitor.SyncOnline = false;
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
			// Repeated offline events do nothing beyond the status monitor update above, until an
			// online event clears _wasOffline.
			if(_wasOffline)
				return;
			_wasOffline = true;
			_usersession.LogEvent(this, "Comms queue entering offline mode");
			_syncstate = SyncState.Offline;

			lock(_presynclock)
			{
				// If a pre-sync is still pending, StartPreSync is woken with _presynccomplete
				// false so it throws PreSyncNotCompleteException instead of waiting indefinitely.
				if(!_presynccomplete || _usersession.Config.PreSyncTime.Length != 0)
				{
					_presynccomplete = false;
					if(_presyncevent != null)
						_presyncevent.Set();
				}
			}

			// Puts the sync interval back to default and stops the sync timer; the online handler
			// restarts it.
			ResetSyncInterval();
			if(_synctimer != null)
				_synctimer.Stop();
			_usersession.NotificationManager.ShowNotification(_usersession.GetResourceString("GardaliaOffline"), ToolTipIcon.Warning);
		}

		private void CommsQueueEnteringOnlineModeHandler()
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					_statusMonitor.SyncOnline = true;
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
			_usersession.LogEvent(this, "Comms queue entering online mode");
			// Returns during an integrity check, so the sync timer stays stopped and no downsync
			// competes with the check.
			if(_integritycheckinprogress) return;
			if(_synctimer != null)
				_synctimer.Start();

			// The "online" notice appears only after an offline spell that this handler announced.
			if(_wasOffline)
			{
				_usersession.NotificationManager.ShowNotification(_usersession.GetResourceString("GardaliaOnline"), ToolTipIcon.Info);
				_wasOffline = false;
			}

			_syncstate = SyncState.InSync;

			// Any offline transfer queue gets a new lookup, since the transfer connection may have
			// dropped along with the comms connection.
			if((_backupdownloadqueue != null && _backupdownloadqueue.IsOffline) || (_backupuploadqueue != null && _backupuploadqueue.IsOffline) || (_uploadqueue != null && _uploadqueue.IsOffline) || (_downloadqueue != null && _downloadqueue.IsOffline))
			{
				GetTransferServer();
			}
		}

		/// <summary>
		/// When we are preprocessing the requeued items check whether a pre-sync is needed, 
		/// If it is make sure we have the new stream in the comms queue.
		/// </summary>
		/// <param name="requeuedcount"></param>
		private void CommsQueuePreProcessingRequeuedItemsHandler(int requeuedcount)
		{
			// During a pre-sync, reaching the requeued items means the stream has been processed,
			// so the waiter is released as complete.
			if(_presyncevent != null)
			{
				_presynccomplete = true;
				_presyncevent.Set();
			}
			else if(_commsqueue != null && _usersession.Config.SyncStart.Length > 0 && !_commsqueue.HasErrors && !MaintenanceMode)
			{
				// When SyncStart is set and the queue has no errors, a downsync from SyncStart is
				// appended; AddRequeuedItems sets SyncStart from PreSyncTime.
				var dsobj = new DownSync.DownSync(_usersession, _usersession.Config.SyncStart);
				QueueSyncItem(dsobj, false, false);
			}
			else if(_commsqueue != null && _usersession.Config.LastDownSync.Length > 0 && !MaintenanceMode)
			{
				// Otherwise the downsync resumes from the last committed position.
				var dsobj = new DownSync.DownSync(_usersession, _usersession.Config.LastDownSync);
				QueueSyncItem(dsobj, false, false);
			}
		}

		/// <summary>
		/// // LDR-303
		/// </summary>
		/// <param name="message"></param>
		private void CommsQueueControlCommandHandler(Message message)
		{
			// Each command runs on a pool thread, so the comms queue's event thread is not held up
			// by log packaging, file reads or queueing.
			switch(message.Code)
			{
				case MessageCode.SendLogsControl:
					ThreadPool.QueueUserWorkItem(ControlCommand_SendLogs, message);
					break;
				case MessageCode.SendRegistryControl:
					ThreadPool.QueueUserWorkItem(ControlCommand_SendRegistry, message);
					break;
				case MessageCode.SendMetadataControl:
					ThreadPool.QueueUserWorkItem(ControlCommand_SendMetadata, message);
					break;
				case MessageCode.UploadFileControl:
					ThreadPool.QueueUserWorkItem(ControlCommand_UploadFile, message);
					break;
			}
		}

		private void CommsQueueAuthenticationFailedHandler(Message msg)
		{
			// The first data element, when present, is parsed as the account the failure concerns;
			// otherwise null is passed on.
			var account = msg.Data.Length > 0 ? new Account(msg.Data[0]) : null;
			_usersession.AuthenticationFailed((int)msg.Code, account);
		}

		/// <summary>
		/// // Called by the comms queue the first time it is connected and each time it is reconnected, provides it with login credentials
		/// </summary>
		/// <param name="logindetails"></param>
		private void CommsQueueAuthenticationRequiredHandler(out LoginDetails logindetails)
		{
			// A fresh LoginDetails is built on every connect or reconnect, so changed credentials
			// apply to the next connection.
			logindetails = new LoginDetails(_usersession.Config.Username, _usersession.Config.Password, _usersession.Config.ClientIdent);
			// Each version part is cast to short. System.Version returns -1 for an undefined build
			// or revision, and that passes through as -1.
			logindetails.SetVersion((short)this._appVersion.Major, (short)this._appVersion.Minor, (short)this._appVersion.Build, (short)this._appVersion.Revision);
			logindetails.NetVersion = this._usersession.Config.NetVersion;
			logindetails.Type = this._usersession.Config.ClientType;
		}
		#endregion

		#region TransferQueues

		/// <summary>
		/// Called when the TransferQueue begins to transfer an item
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="commobject"></param>
		private void DownloadQueueBeginSyncingItemHandler(TransferQueue sender, ICommunicationObject commobject)
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				// Only downward items are shown as the current download.
				if(commobject.Direction == SyncDirection.Down)
				{
					_statusMonitor?.SetCurrentDownload(commobject as IDataTransferObject, sender.ItemCount);
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}

		/// <summary>
		/// Called when the TransferQueue finishes to transfer an item
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="commobject"></param>
		private void DownloadQueueEndSyncingItemHandler(TransferQueue sender, ICommunicationObject commobject)
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				// Clears the current download display once the queue is empty; otherwise the next
				// begin event replaces it.
				if(sender.ItemCount == 0 && _statusMonitor != null)
				{
					_statusMonitor.SetCurrentDownload(null, 0);
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}

		/// <summary>
		/// Called by a transfer queue when it finishes transferring items, and it doesn't have a socket error.
		/// </summary>
		private void DownloadQueueFinishedTransfers(bool haserrors, SyncObject lastSyncMsg)
		{
			// With errors, no download time is committed, so the next batch starts from the same
			// LastDownload.
			if(haserrors)
			{
				_usersession.LogEvent(this, "Finished downloads with error, not committing");
				return;
			}
			/* 
			* If we don't manage to get the server time then try again, if that fails use client time.
			* In the event that one or more transfers fail to complete i dont believe its wise to queue 
			* this, but since theres a possibility that it could be failing to write to disk and carry on 
			* anyway (even worse) we go ahead and queue the commit server time anyway. Ideally we should 
			* include some way of preventing the servertime update so that the whole file downsync is retried.
			*/
			if(lastSyncMsg == null || lastSyncMsg.GetType() != typeof(CommitServerTime))
			{
				// Appended to the download queue itself, so the commit runs after the transfers
				// queued before it.
				var commitST = new CommitServerTime(_usersession, ServerTimeType.Downloads);
				QueueDownloadSyncItem(commitST, false);
			}
		}

		private void UploadQueueBeginSyncingItemHandler(TransferQueue sender, ICommunicationObject commobject)
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(commobject.Direction == SyncDirection.Up)
				{
					_statusMonitor?.SetCurrentUpload(commobject as IDataTransferObject, sender.ItemCount);
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}

		private void UploadQueueEndSyncingItemHandler(TransferQueue sender, ICommunicationObject commobject)
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(sender.ItemCount == 0 && _statusMonitor != null)
				{
					_statusMonitor.SetCurrentUpload(null, 0);
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}

		/// <summary>
		/// If one or more of the queues should fail this is a hook that executes when each entered offline mode.
		/// </summary>
		private void TransferQueueEnteringOfflineModeHandler()
		{
			_usersession.LogEvent(this, "Transfer server going offline");
			// Tries to reconnect first; the status monitor is marked offline only if some transfer
			// queue is still offline afterwards.
			GetTransferServer();
			if((_uploadqueue != null && _uploadqueue.IsOffline) || (_downloadqueue != null && _downloadqueue.IsOffline) || (_backupdownloadqueue != null && _backupdownloadqueue.IsOffline) || (_backupuploadqueue != null && _backupuploadqueue.IsOffline))
			{
				// Update the UI to look offline
				_statusMonitorLock.EnterReadLock();
				try
				{
					if(_statusMonitor != null)
					{
						_statusMonitor.DownloadsOnline = false;
						_statusMonitor.UploadsOnline = false;
					}
				}
				finally
				{
					_statusMonitorLock.ExitReadLock();
				}
			}
		}

		private void TransferQueueEnteringOnlineModeHandler()
		{
			_usersession.LogEvent(this, "Transfer queue coming back online");
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					_statusMonitor.DownloadsOnline = true;
					_statusMonitor.UploadsOnline = true;
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}
		#endregion

		#region BackupQueues
		/// <summary>
		/// Mirrors the briefcase begin handler, because both queues feed the single shared
		/// _syncstate.
		/// </summary>
		private void BackupCommsQueueBeginSyncingItemHandler(CommunicationQueue sender, ICommunicationObject commobject)
		{
			// Set our global state to synchronising, whether up/down/both
			if(MaintenanceMode)
				_syncstate = SyncState.Offline;
			else if(_commsqueue != null && _commsqueue.IsOffline)
				_syncstate = SyncState.Offline;
			else if(_backupcommsqueue != null && _backupcommsqueue.IsOffline)
				_syncstate = SyncState.Offline;
			else if(((_commsqueue != null && _commsqueue.DownCount > 0) || (_backupcommsqueue != null && _backupcommsqueue.DownCount > 0)) && (_commsqueue == null || _commsqueue.UpCount == 0) && (_backupcommsqueue == null || _backupcommsqueue.UpCount == 0))
				_syncstate = SyncState.DownSync;
			else if(((_commsqueue != null && _commsqueue.UpCount > 0) || (_backupcommsqueue != null && _backupcommsqueue.UpCount > 0)) && (_commsqueue == null || _commsqueue.DownCount == 0) && (_backupcommsqueue == null || _backupcommsqueue.DownCount == 0))
				_syncstate = SyncState.UpSync;
			else if((_commsqueue != null && _commsqueue.DownCount > 0 && _commsqueue.UpCount > 0) || (_backupcommsqueue != null && _backupcommsqueue.DownCount > 0 && _backupcommsqueue.UpCount > 0))
				_syncstate = SyncState.Both;
		}

		private void BackupCommsQueueEndSyncingItemHandler(CommunicationQueue sender, ICommunicationObject commobject)
		{
			if(MaintenanceMode)
				_syncstate = SyncState.Offline;
			else if(_commsqueue != null && _commsqueue.IsOffline)
				_syncstate = SyncState.Offline;
			else if(_backupcommsqueue != null && _backupcommsqueue.IsOffline)
				_syncstate = SyncState.Offline;
			else if(((_commsqueue != null && _commsqueue.DownCount > 0) || (_backupcommsqueue != null && _backupcommsqueue.DownCount > 0)) && (_commsqueue == null || _commsqueue.UpCount == 0) && (_backupcommsqueue == null || _backupcommsqueue.UpCount == 0))
				_syncstate = SyncState.DownSync;
			else if(((_commsqueue != null && _commsqueue.UpCount > 0) || (_backupcommsqueue != null && _backupcommsqueue.UpCount > 0)) && (_commsqueue == null || _commsqueue.DownCount == 0) && (_backupcommsqueue == null || _backupcommsqueue.DownCount == 0))
				_syncstate = SyncState.UpSync;
			else if((_commsqueue != null && _commsqueue.DownCount > 0 && _commsqueue.UpCount > 0) || (_backupcommsqueue != null && _backupcommsqueue.DownCount > 0 && _backupcommsqueue.UpCount > 0))
				_syncstate = SyncState.Both;
			else
				_syncstate = SyncState.InSync;

			// Insert into list
			if((commobject.Direction != SyncDirection.Up && commobject.Direction != SyncDirection.Down) || string.IsNullOrEmpty(commobject.DisplayName))
				return;

			// Separate history for backup, with the same 300-entry trim and newest-first order as
			// the briefcase history.
			lock(_lastBackupOperations)
			{
				if(_lastBackupOperations.Count > 300)
				{
					int sizeToRemove = _lastBackupOperations.Count - 300;
					_lastBackupOperations.RemoveRange(300, sizeToRemove);
				}
				_lastBackupOperations.Insert(0, string.Format("{0:dd/MM/yyyy HH:mm:ss} {1}", DateTime.Now, commobject.DisplayName));
			}

			// Mirror of the briefcase check: the notice waits until the briefcase comms queue is
			// also empty.
			if(_alertonempty && sender.ItemCount == 0)
			{
				if(_commsqueue == null || _commsqueue.ItemCount == 0)
				{
					_alertonempty = false;
					_usersession.NotificationManager.ShowNotification(_usersession.GetResourceString("IntegrityCheck_SyncFinished"), ToolTipIcon.Info);
				}
			}
		}

		private void BackupUploadQueueBeginSyncingItemHandler(TransferQueue sender, ICommunicationObject commobject)
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(commobject.Direction == SyncDirection.Up)
				{
					// Shows the item as the current backup upload together with the queue's item
					// count.
					_statusMonitor?.SetCurrentBackupUpload(commobject as IDataTransferObject, sender.ItemCount);
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}

		private void BackupUploadQueueEndSyncingItemHandler(TransferQueue sender, ICommunicationObject commobject)
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(sender.ItemCount == 0 && _statusMonitor != null)
				{
					_statusMonitor.SetCurrentBackupUpload(null, 0);
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}

		#endregion

		#region P2PQueue

		/// <summary>
		/// Called when the P2PTransferQueue begins to transfer an item
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="commobject"></param>
		private void P2PQueueBeginUpload(P2PTransferQueue sender, ICommunicationObject commobject)
		{
			// Each P2P upload is reported individually, since several can run at once.
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					_statusMonitor.SetP2PUpload(commobject as IDataTransferObject);
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}

		/// <summary>
		/// Called when the P2PTransferQueue finishes to transfer an item
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="commobject"></param>
		private void P2PQueueEndDownload(P2PTransferQueue sender, ICommunicationObject commobject)
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				// Clears the P2P download display once the P2P queue is empty.
				if(sender.ItemCount == 0 && _statusMonitor != null)
				{
					_statusMonitor.SetP2PDownload(null, 0);
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}

		/// <summary>
		/// Called when the P2PTransferQueue begins to transfer an item
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="commobject"></param>
		private void P2PQueueBeginDownload(P2PTransferQueue sender, ICommunicationObject commobject)
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(commobject.Direction == SyncDirection.Down)
				{
					_statusMonitor?.SetP2PDownload(commobject as IDataTransferObject, sender.ItemCount);
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}
		#endregion

		#region Hash Events

		/// <summary>
		/// Only the file name is shown. The final false argument marks briefcase hashing; the
		/// backup handlers pass true.
		/// </summary>
		private void BriefcaseHashQueueOnOnProgressChanged(SizeHandler size, string filepath, int percent, long currentsize, long totalsize)
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					if(size == SizeHandler.Small)
					{
						// Small and large files are hashed separately, so each size class has its
						// own progress display.
						_statusMonitor.SetSmallHashingProgress(_usersession.SystemTools.UnicodePathTools.GetFileName(filepath), percent, currentsize, totalsize, false);
					}
					else
					{
						_statusMonitor.SetLargeHashingProgress(_usersession.SystemTools.UnicodePathTools.GetFileName(filepath), percent, currentsize, totalsize, false);
					}
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}

		private void BriefcaseHashQueueOnOnEndHash(SizeHandler size, string path)
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					if(size == SizeHandler.Small)
					{
						_statusMonitor.SetSmallHashingFile(null, false);
					}
					else
					{
						_statusMonitor.SetLargeHashingFile(null, false);
					}
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}

		private void BriefcaseHashQueueOnOnBeginHash(SizeHandler size, string path)
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					if(size == SizeHandler.Small)
					{
						_statusMonitor.SetSmallHashingFile(_usersession.SystemTools.UnicodePathTools.GetFileName(path), false);
					}
					else
					{
						_statusMonitor.SetLargeHashingFile(_usersession.SystemTools.UnicodePathTools.GetFileName(path), false);
					}
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}

		private void BackupHashQueueOnOnProgressChanged(SizeHandler size, string filepath, int percent, long currentsize, long totalsize)
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					if(size == SizeHandler.Small)
					{
						_statusMonitor.SetSmallHashingProgress(_usersession.SystemTools.UnicodePathTools.GetFileName(filepath), percent, currentsize, totalsize, true);
					}
					else
					{
						_statusMonitor.SetLargeHashingProgress(_usersession.SystemTools.UnicodePathTools.GetFileName(filepath), percent, currentsize, totalsize, true);
					}
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}

		private void BackupHashQueueOnOnEndHash(SizeHandler size, string path)
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					if(size == SizeHandler.Small)
					{
						_statusMonitor.SetSmallHashingFile(null, true);
					}
					else
					{
						_statusMonitor.SetLargeHashingFile(null, true);
					}
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}

		private void BackupHashQueueOnOnBeginHash(SizeHandler size, string path)
		{
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					if(size == SizeHandler.Small)
					{
						_statusMonitor.SetSmallHashingFile(_usersession.SystemTools.UnicodePathTools.GetFileName(path), true);
					}
					else
					{
						_statusMonitor.SetLargeHashingFile(_usersession.SystemTools.UnicodePathTools.GetFileName(path), true);
					}
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
		}
		#endregion
		#endregion

		#region Transfer Methods

		private void DeferBackupUpload(object sender, EventArgs e)
		{
			// Defer is a SoftAbort of the current transfer and cancel is a HardAbort, both with a
			// false argument, while ControlCommand_SendLogs and QueueLogObject pass true.
			if(_backupuploadqueue != null && _backupuploadqueue.CurrentTransfer != null)
				_backupuploadqueue.CurrentTransfer.SoftAbort(false);
		}

		private void CancelBackupUpload(object sener, EventArgs e)
		{
			if(_backupuploadqueue != null && _backupuploadqueue.CurrentTransfer != null)
				_backupuploadqueue.CurrentTransfer.HardAbort(false);
		}

		private void DeferBriefcaseUpload(object sender, EventArgs e)
		{
			if(_uploadqueue != null && _uploadqueue.CurrentTransfer != null)
				_uploadqueue.CurrentTransfer.SoftAbort(false);
		}

		private void CancelBriefcaseUpload(object sener, EventArgs e)
		{
			if(_uploadqueue != null && _uploadqueue.CurrentTransfer != null)
				_uploadqueue.CurrentTransfer.HardAbort(false);
		}

		private void DeferBriefcaseDownload(object sender, EventArgs e)
		{
			if(_downloadqueue != null && _downloadqueue.CurrentTransfer != null)
				_downloadqueue.CurrentTransfer.SoftAbort(false);
		}

		private void CancelBriefcaseDownload(object sener, EventArgs e)
		{
			if(_downloadqueue != null && _downloadqueue.CurrentTransfer != null)
				_downloadqueue.CurrentTransfer.HardAbort(false);
		}

		private string[] StatusGetLastCommOperations(out SyncState state, out int count)
		{
			// A coarse state for the history view: Offline when the queue is offline or
			// maintenance is on, Both whenever anything is queued, and InSync otherwise.
			if((_commsqueue != null && _commsqueue.IsOffline) || MaintenanceMode)
				state = SyncState.Offline;
			else if(_commsqueue != null && _commsqueue.ItemCount > 0)
				state = SyncState.Both;
			else
				state = SyncState.InSync;
			count = _commsqueue == null ? 0 : _commsqueue.ItemCount;
			lock(_lastCommsOperations)
			{
				// Copied under the lock, so the caller gets a snapshot that later inserts do not
				// change.
				return _lastCommsOperations.ToArray();
			}
		}

		private string[] StatusGetLastBackupOperations(out SyncState state, out int count)
		{
			if((_backupcommsqueue != null && _backupcommsqueue.IsOffline) || MaintenanceMode)
				state = SyncState.Offline;
			else if(_backupcommsqueue != null && _backupcommsqueue.ItemCount > 0)
				state = SyncState.Both;
			else
				state = SyncState.InSync;
			count = _backupcommsqueue == null ? 0 : _backupcommsqueue.ItemCount;
			lock(_lastBackupOperations)
			{
				return _lastBackupOperations.ToArray();
			}
		}

		private static List<IDataTransferObject> GetTransfers(SyncObject[] syncObjects, int count, ref int total)
		{
			if(syncObjects.Length == 0)
			{
				total = 0;
				return new List<IDataTransferObject>();
			}
			var transfers = syncObjects.ToDataTransferObjectList();
			// Lowers total when fewer transfers came back than were asked for. For example, asking
			// for 10 from a queue whose GetItems yields 4 transfers reports total 4 instead of the
			// queue's ItemCount.
			if(transfers.Count < count)
				total = transfers.Count;
			return transfers.Take(count).ToList();
		}

		private List<IDataTransferObject> StatusGetTopUploads(int count, out int total)
		{
			// A count of zero is refused with ArgumentException; the status monitor must ask for
			// at least one item.
			if(count == 0)
				throw new ArgumentException("count");
			// Without an L drive the briefcase queues never exist, so an empty list and zero total
			// are returned.
			if(!_usersession.Config.HasLDrive)
			{
				total = 0;
				return new List<IDataTransferObject>();
			}

			total = _uploadqueue == null ? 0 : _uploadqueue.ItemCount;
			var upqueues = _uploadqueue == null ? new SyncObject[0] : _uploadqueue.GetItems(count);

			return GetTransfers(upqueues, count, ref total);
		}

		private List<IDataTransferObject> StatusGetTopBackupUploads(int count, out int total)
		{
			if(count == 0)
				throw new ArgumentException("count");
			if(!_usersession.Config.EnableBackup)
			{
				total = 0;
				return new List<IDataTransferObject>();
			}

			total = _backupuploadqueue == null ? 0 : _backupuploadqueue.ItemCount;
			var upqueues = _backupuploadqueue == null ? new SyncObject[0] : _backupuploadqueue.GetItems(count);

			return GetTransfers(upqueues, count, ref total);
		}

		private List<IDataTransferObject> StatusGetTopDownloads(int count, out int total)
		{
			if(count == 0)
				throw new ArgumentException("count");
			if(!_usersession.Config.HasLDrive)
			{
				total = 0;
				return new List<IDataTransferObject>();
			}

			total = _downloadqueue == null ? 0 : _downloadqueue.ItemCount;
			var upqueues = _downloadqueue == null ? new SyncObject[0] : _downloadqueue.GetItems(count);

			return GetTransfers(upqueues, count, ref total);
		}

		private List<IDataTransferObject> StatusGetTopLanDownloads(int count, out int total)
		{
			if(count == 0)
				throw new ArgumentException("count");
			if(!_usersession.Config.EnableP2P)
			{
				total = 0;
				return new List<IDataTransferObject>();
			}

			total = _p2pqueue == null ? 0 : _p2pqueue.ItemCount;
			var upqueues = _p2pqueue == null ? new SyncObject[0] : _p2pqueue.GetItems(count);

			return GetTransfers(upqueues, count, ref total);
		}

		public void GetBackupUploadPosition(out long position, out long size)
		{
			position = 0;
			size = 0;
			if(_backupuploadqueue == null)
				return;
			// Zero position and size are reported while the queue holds one item or none.
			if(_backupuploadqueue.ItemCount <= 1)
				return;
			var current = _backupuploadqueue.CurrentTransfer;
			size = _backupuploadqueue.TotalSize;
			// Bytes already finished plus the current transfer's progress. For example, 3000
			// transferred with the active item at 500 gives 3500 out of TotalSize.
			position = _backupuploadqueue.TotalTransfered + (current == null ? 0 : current.CurrentPosition);
		}

		public void GetBriefcaseUploadPosition(out long position, out long size)
		{
			position = 0;
			size = 0;
			if(_uploadqueue == null)
				return;
			if(_uploadqueue.ItemCount <= 1)
				return;
			var current = _uploadqueue.CurrentTransfer;
			size = _uploadqueue.TotalSize;
			position = _uploadqueue.TotalTransfered + (current == null ? 0 : current.CurrentPosition);
		}

		private void GetBriefcaseDownloadPosition(out long position, out long size)
		{
			position = 0;
			size = 0;
			if(_downloadqueue == null)
				return;
			if(_downloadqueue.ItemCount <= 1)
				return;
			var current = _downloadqueue.CurrentTransfer;
			size = _downloadqueue.TotalSize;
			position = _downloadqueue.TotalTransfered + (current == null ? 0 : current.CurrentPosition);
		}

		private object GetBackupUploadQueueItemAt(int index)
		{
			// Null for a missing queue or for an index at or past ItemCount.
			return _backupuploadqueue == null ? null : (index >= _backupuploadqueue.ItemCount ? null : _backupuploadqueue.GetItemAt(index));
		}

		private object GetBriefcaseUploadQueueItemAt(int index)
		{
			return _uploadqueue == null ? null : (index >= _uploadqueue.ItemCount ? null : _uploadqueue.GetItemAt(index));
		}

		private object GetBriefcaseDownloadQueueItemAt(int index)
		{
			return _downloadqueue == null ? null : (index >= _downloadqueue.ItemCount ? null : _downloadqueue.GetItemAt(index));
		}

		private object GetLanTransferQueueItemAt(int index)
		{
			return _p2pqueue == null ? null : (index >= _p2pqueue.ItemCount ? null : _p2pqueue.GetItemAt(index));
		}

		/// <summary>
		/// Response to hash check from peers, validates hash and sends and ack if valid and queue isnt too big.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="stream"></param>
		/// <param name="peer"></param>
		private bool OnRequestDataInfo(byte[][] data, ref Stream stream, PeerInfo peer)
		{
			// Extract hashcheck from the data
			var hashcheck = new DownloadDetails(data[0]);
			// First query FileId
			var fileData = _usersession.MetadataHandler.LoadFileData(hashcheck.FileId);
			// The file is offered only when it exists, is not deleted, its data id and hash match
			// the request, and its content is held locally rather than kept online.
			if(fileData != null && !fileData.Deleted && fileData.DataId == hashcheck.DataId && fileData.Hash == hashcheck.Hash && !fileData.Online)
			{
				// No offer is sent while three or more P2P uploads are running; the peer simply
				// gets no reply.
				if(_p2pqueue.UploadCount < 3)
					_p2pHandler.SendMessageToPeer(peer, MessageCode.DataAvailable, hashcheck);
			}
			//If we can't find the file via id then query it via its data id and hash
			else
			{
				// Fallback lookup by data id finds another local file holding the same content.
				var files = _usersession.MetadataHandler.GetFilesByDataid(hashcheck.DataId);
				foreach(var lf in files)
				{
					if(lf == null || lf.Deleted || lf.DataId != hashcheck.DataId || lf.Hash != hashcheck.Hash || lf.Online)
						continue;
					// The request is rewritten to name the local file found, so the peer's
					// download asks for that id; the search stops at the first match.
					hashcheck.FileId = lf.Id;
					if(_p2pqueue.UploadCount < 3)
						_p2pHandler.SendMessageToPeer(peer, MessageCode.DataAvailable, hashcheck);
					return true;
				}
			}
			// The result is true whether or not an offer was sent.
			return true;
		}

		/// <summary>
		/// Called by the requester when an requesttoreceive response comes in
		/// </summary>
		/// <param name="data"></param>
		/// <param name="stream"></param>
		/// <param name="peer"></param>
		private bool OnDataAvailable(byte[][] data, ref Stream stream, PeerInfo peer)
		{
			lock(_p2pLock)
			{
				// Only the first reply after a broadcast is kept; later replies are ignored until
				// SendP2PToAll clears the slot again.
				if(_p2pResponse == null)
				{
					_p2pResponse = new P2PResponse(peer, data);
					_p2pEvent.Set();
				}
			}
			return true;
		}

		/// <summary>
		/// Starts the _transferqueue going so that it can accept data from this cunsumer
		/// </summary>
		/// <param name="data"></param>
		/// <param name="stream"></param>
		/// <param name="peer"></param>
		private bool OnDownloadData(byte[][] data, ref Stream stream, PeerInfo peer)
		{
			var accepted = false;
			// When the P2P queue is not running, the incoming stream is closed and false is
			// returned to refuse the transfer.
			if(_p2pqueue != null && _p2pqueue.Running)
				accepted = _p2pqueue.DownloadData(data, ref stream, peer);
			else
				stream.Close();
			return accepted;
		}
		#endregion

		#region Control Commands

		/// <summary>
		/// Id 11
		/// </summary>
		/// <param name="state">Message</param>
		private void ControlCommand_UploadFile(object state)
		{
			var message = (Message)state;
			// The first data element identifies the file the command refers to.
			var file = new FileId(message.Data[0]);
			// Sent through the info queue, marked backup only when the briefcase comms queue does
			// not exist.
			QueueInfoItem(new SyncItem(new ForcedFileUploadObject(_usersession, file.Id)), false, _commsqueue == null);
		}

		/// <summary>
		/// Id 8
		/// </summary>
		/// <param name="state">Message</param>
		private void ControlCommand_SendMetadata(object state)
		{
			var message = (Message)state;
			var fileId = new FileId(message.Data[0]);

			// Reads the file's metadata from disk; nothing is sent when it cannot be loaded.
			var ldfd = _usersession.MetadataHandler.LoadFromDisk(fileId.Id);
			if(ldfd != null)
			{
				byte[] bMapEntry, bMetaData;
				// The map entry and the metadata are each written to their own memory stream and
				// turned into separate byte arrays for upload.
				using(var ms = new MemoryStream())
				{
					ldfd.WriteMapEntry(ms);
					bMapEntry = ms.ToArray();
				}
				using(var ms = new MemoryStream())
				{
					ldfd.WriteMetaData(ms);
					bMetaData = ms.ToArray();
				}
				var op = new UploadMetadataObject(_usersession, fileId, bMapEntry, bMetaData);
				QueueSyncItem(op, true, _commsqueue == null);
			}
		}

		/// <summary>
		/// Id 7
		/// </summary>
		/// <param name="state">Message</param>
		private void ControlCommand_SendRegistry(object state)
		{
			// Packages the current settings and queues them at the front of whichever comms queue
			// exists.
			var op = new RegistryFileObject(_usersession, _usersession.Config.PackageSettings());
			QueueSyncItem(op, true, _commsqueue == null);
		}

		/// <summary>
		/// Id 9
		/// </summary>
		/// <param name="state">Message</param>
		private void ControlCommand_SendLogs(object state)
		{
			try
			{
				// Gives up when no upload connection is usable, since the log archive goes out as
				// a transfer.
				if((_uploadqueue == null || _uploadqueue.IsOffline) && (_backupuploadqueue == null || _backupuploadqueue.IsOffline))
					return;

				string zippath;
				// Prepares the log archive; the path of the archive comes back through zippath.
				var statusmonitor = _usersession.PrepareLogsForUpload(null, "Requested By Control Command", _usersession.Config.Username, _usersession.Config.Username, "ControlCommand", out zippath);
				var uploadcheck = new LogFileObject(_usersession, statusmonitor, zippath);

				// The current upload is soft-aborted before the log is placed next, so the log
				// goes out ahead of queued files on whichever upload queue exists.
				if(_uploadqueue == null)
				{
					if(_backupuploadqueue.CurrentTransfer != null)
						_backupuploadqueue.CurrentTransfer.SoftAbort(true);
					QueueTransferNext(uploadcheck, true);
				}
				else
				{
					if(_uploadqueue.CurrentTransfer != null)
						_uploadqueue.CurrentTransfer.SoftAbort(true);
					QueueTransferNext(uploadcheck, false);
				}
			}
			catch(Exception e)
			{
				_usersession.LogEvent(this, e.ToString());
			}
		}
		#endregion

		#endregion

		#region Public Methods

		/// <summary>
		/// Gets the average upload speed in bytes per second.
		/// </summary>
		/// <param name="samplecount"></param>
		/// <returns></returns>
		public double AverageUploadSpeedBytes(out int samplecount)
		{
			samplecount = 0;
			// Zero speed and zero samples when the upload queue is missing or stopped.
			return _uploadqueue != null && _uploadqueue.Running ? _uploadqueue.AverageBps(out samplecount) : 0;
		}

		public double AverageBackupUploadSpeedBytes(out int samplecount)
		{
			samplecount = 0;
			return _backupuploadqueue != null && _backupuploadqueue.Running ? _backupuploadqueue.AverageBps(out samplecount) : 0;
		}

		public double AverageDownloadSpeedBytes(out int samplecount)
		{
			samplecount = 0;
			return _downloadqueue != null && _downloadqueue.Running ? _downloadqueue.AverageBps(out samplecount) : 0;
		}

		public bool IntegrityCheckInProcess
		{
			get { return _integritycheckinprogress; }
		}

		public int DownloadQueueSize
		{
			get { return _downloadqueue == null ? 0 : _downloadqueue.ItemCount; }
		}

		public bool DownloadsOnline
		{
			get { return _downloadqueue != null && _downloadqueue.Running && !_downloadqueue.IsOffline; }
		}

		public int UploadQueueSize
		{
			get { return _uploadqueue == null ? 0 : _uploadqueue.ItemCount; }
		}

		public bool UploadsOnline
		{
			get { return _uploadqueue != null && _uploadqueue.Running && !_uploadqueue.IsOffline; }
		}

		public int BackupUploadQueueSize
		{
			get { return _backupuploadqueue == null ? 0 : _backupuploadqueue.ItemCount; }
		}

		public bool BackupUploadsOnline
		{
			get { return _backupuploadqueue != null && _backupuploadqueue.Running && !_backupuploadqueue.IsOffline; }
		}

		public bool CommsQueueOnline
		{
			get { return _commsqueue != null && _commsqueue.Running && !_commsqueue.IsOffline; }
		}

		public bool BackupCommsQueueOnline
		{
			get { return _backupcommsqueue != null && _backupcommsqueue.Running && !_backupcommsqueue.IsOffline; }
		}

		/// <summary>
		/// Gets the currently transfering download, if any.
		/// </summary>
		public IDataTransferObject CurrentDownload
		{
			get { return _downloadqueue != null && _downloadqueue.CurrentTransfer != null ? _downloadqueue.CurrentTransfer : null; }
		}

		/// <summary>
		/// Gets the currently transfering upload, if any.
		/// </summary>
		public IDataTransferObject CurrentUpload
		{
			get { return _uploadqueue != null && _uploadqueue.CurrentTransfer != null ? _uploadqueue.CurrentTransfer : null; }
		}

		public IDataTransferObject CurrentBackupUpload
		{
			get { return _backupuploadqueue != null && _backupuploadqueue.CurrentTransfer != null ? _backupuploadqueue.CurrentTransfer : null; }
		}

		public SyncState SyncStatus
		{
			get
			{
				// Only three outcomes come from here: Offline, Both or InSync. Any item on any of
				// the six queues counts as busy.
				return (_commsqueue != null && _commsqueue.IsOffline) || (_backupcommsqueue != null && _backupcommsqueue.IsOffline) || MaintenanceMode
					? SyncState.Offline : (_commsqueue != null && _commsqueue.ItemCount > 0) || (_downloadqueue != null && _downloadqueue.ItemCount > 0) || (_uploadqueue != null && _uploadqueue.ItemCount > 0) || (_backupcommsqueue != null && _backupcommsqueue.ItemCount > 0) || (_backupuploadqueue != null && _backupuploadqueue.ItemCount > 0) || (_backupdownloadqueue != null && _backupdownloadqueue.ItemCount > 0)
					? SyncState.Both : SyncState.InSync;
			}
		}

		public SyncState SyncStatusBriefcase
		{
			get
			{ 
				// Briefcase view: an offline transfer queue also counts as offline, unlike
				// SyncStatus.
				if(MaintenanceMode || (_commsqueue != null && _commsqueue.IsOffline) || (_downloadqueue != null && _downloadqueue.IsOffline) || (_uploadqueue != null && _uploadqueue.IsOffline))
					return SyncState.Offline;
				return (_commsqueue != null && _commsqueue.ItemCount > 0) || (_downloadqueue != null && _downloadqueue.ItemCount > 0) || (_uploadqueue != null && _uploadqueue.ItemCount > 0) ? SyncState.Both : SyncState.InSync;
			}
		}
		
		public SyncState SyncStatusBackup
		{
			get
			{
				// Backup view: covers only the backup comms and upload queues.
				if(MaintenanceMode || ((_backupcommsqueue != null && _backupcommsqueue.IsOffline) || (_backupuploadqueue != null && _backupuploadqueue.IsOffline)))
					return SyncState.Offline;
				return (_backupcommsqueue != null && _backupcommsqueue.ItemCount > 0) || (_backupuploadqueue != null && _backupuploadqueue.ItemCount > 0) ? SyncState.Both : SyncState.InSync;
			}
		}

		public void ForceQueuesOnline()
		{
			// Forces only the comms and info queues online; the transfer queues are left alone.
			if(_commsqueue != null)
				_commsqueue.ForceOnlineMode();
			if(_backupcommsqueue != null)
				_backupcommsqueue.ForceOnlineMode();
			if(_infoqueue != null)
				_infoqueue.ForceOnlineMode();
		}

		/// <summary>
		/// Start the queues and begins the intial sync and hash
		/// </summary>
		public void Start()
		{
			// Priorities are loaded before the queues start, so the first transfers already have
			// their ordering.
			PriorityExts = _usersession.LoadPriority();
			// An unclean previous shutdown is remembered; Stop will not mark this run as clean
			// until an integrity check clears the flag.
			_integrityrequired = !_usersession.Config.DidShutdownCorrectly;
			// Set before the thread starts, otherwise the worker would see false and exit at once.
			_stackRunning = true;
			//Start stack thread
			_stackThread.Start();

			if(_commsqueue != null)
			{
				// The briefcase comms queue is allowed to idle. The requeue handler is attached
				// only when the queue is started here, so it is not added twice.
				_commsqueue.CanIdle = true;
				if(!_commsqueue.Running)
				{
					_commsqueue.OnPreProcessReQueuedItems += CommsQueuePreProcessingRequeuedItemsHandler;
					_commsqueue.Start();
				}
			}
			if(_backupcommsqueue != null)
			{
				// The backup comms queue may idle only when there is no briefcase drive, so one
				// comms connection keeps working.
				_backupcommsqueue.CanIdle = !_usersession.Config.HasLDrive;
				if(!_backupcommsqueue.Running)
					_backupcommsqueue.Start();
			}
			if(_briefcasehashqueue != null)
				_briefcasehashqueue.Start();
			if(_backuphashqueue != null)
				_backuphashqueue.Start();
			if(_p2pHandler != null)
			{
				// P2P message handlers are registered before the handler starts, so no request
				// arrives without a handler. The handler object exists even when P2P is disabled,
				// so UpdateP2P can start it later.
				_p2pHandler.AddUdpMessageHandler(MessageCode.RequestDataInfo, OnRequestDataInfo);
				_p2pHandler.AddUdpMessageHandler(MessageCode.DataAvailable, OnDataAvailable);
				_p2pHandler.AddTcpMessageHandler(MessageCode.DownloadData, OnDownloadData, true);
				// Excluded peers come from stored metadata on every Start.
				_p2pHandler.ExcludedPeers = new ArrayList(_usersession.MetadataHandler.GetExcludedPeers());
				if(_usersession.Config.EnableP2P)
					_p2pHandler.Start();
			}
			if(_p2pqueue != null)
			{
				_p2pqueue.OnBeginDownloadItem += P2PQueueBeginDownload;
				_p2pqueue.OnEndDownloadItem += P2PQueueEndDownload;
				_p2pqueue.OnBeginUploadItem += P2PQueueBeginUpload;
				_p2pqueue.Start();
			}
			// Each existing timer is started once here; after that each rearms itself in its
			// handler.
			if(_synctimer != null)
				_synctimer.Start();
			if(_sharetimer != null)
				_sharetimer.Start();
			if(_downloadtimer != null)
				_downloadtimer.Start();
			if(_teamFoldersTimer != null)
				_teamFoldersTimer.Start();
			if(_usageTimer != null)
				_usageTimer.Start();

			// Set before the two pool jobs run, because UpdateUsage returns immediately when
			// Running is false.
			Running = true;
			ThreadPool.QueueUserWorkItem(state =>
			{
				// The transfer server lookup runs off the caller's thread, since it can block
				// waiting for the server.
				GetTransferServer();
			});
			ThreadPool.QueueUserWorkItem(state =>
			{
				UpdateUsage();
			});
		}

		/// <summary>
		/// Stops the queues
		/// </summary>
		public void Stop()
		{
			// Running integrity checks are aborted first, so their waits end before the queues
			// they use are stopped.
			_backupcheck?.Abort();
			_integritycheck?.Abort();
			if(_stackThread != null && _stackThread.IsAlive)
			{
				// The flag is cleared before the pulse, so the woken worker sees false and exits;
				// the join gives it up to 5000 ms.
				_stackRunning = false;
				Monitor.Enter(_stack);
				Monitor.Pulse(_stack);
				Monitor.Exit(_stack);
				_stackThread.Join(5000);
			}

			#region Stop Queues

			// Every queue is asked to stop asynchronously first, and the WaitForStop calls below
			// then wait, so the queues shut down in parallel.
			if(_commsqueue != null && _commsqueue.Running)
				_commsqueue.StopAsync();
			if(_infoqueue != null && _infoqueue.Running)
				_infoqueue.StopAsync();
			if(_backupcommsqueue != null && _backupcommsqueue.Running)
				_backupcommsqueue.StopAsync();
			if(_briefcasehashqueue != null && _briefcasehashqueue.Running)
				_briefcasehashqueue.StopAsync();
			if(_backuphashqueue != null && _backuphashqueue.Running)
				_backuphashqueue.StopAsync();
			_uploadqueue?.StopAsync();
			_backupuploadqueue?.StopAsync();
			_downloadqueue?.StopAsync();
			_backupdownloadqueue?.StopAsync();
			_p2pqueue?.StopAsync();
			#endregion
			#region Stop Timers
			if(_downloadtimer != null && _downloadtimer.Enabled)
				_downloadtimer.Stop();
			if(_synctimer != null && _synctimer.Enabled)
				_synctimer.Stop();
			if(_usageTimer != null && _usageTimer.Enabled)
				_usageTimer.Stop();
			if(_backupPositionTimer != null && _backupPositionTimer.Enabled)
				_backupPositionTimer.Stop();
			if(_sharetimer != null && _sharetimer.Enabled)
				_sharetimer.Stop();
			#endregion
			#region Stop P2P
			if(_p2pHandler != null && _p2pHandler.Running)
				_p2pHandler.Stop();
			if(_p2pEvent != null)
			{
				try
				{
					// Set before Close, so a SendP2PToAll caller still waiting is released. An
					// ObjectDisposedException from an already closed event is ignored.
					_p2pEvent.Set();
					_p2pEvent.Close();
				}
				catch(ObjectDisposedException) { } // nothing to do
			}
			#endregion

			if(_commsqueue != null)
				_commsqueue.WaitForStop();
			if(_teamFoldersTimer != null && _teamFoldersTimer.Enabled)
				_teamFoldersTimer.Stop();
			if(_infoqueue != null)
				_infoqueue.WaitForStop();
			if(_backupcommsqueue != null)
				_backupcommsqueue.WaitForStop();
			if(_briefcasehashqueue != null)
				_briefcasehashqueue.WaitForStop();
			if(_backuphashqueue != null)
				_backuphashqueue.WaitForStop();
			if(_uploadqueue != null)
				_uploadqueue.WaitForStop();
			if(_backupuploadqueue != null)
				_backupuploadqueue.WaitForStop();
			if(_downloadqueue != null)
				_downloadqueue.WaitForStop();
			if(_backupdownloadqueue != null)
				_backupdownloadqueue.WaitForStop();
			if(_p2pqueue != null)
				_p2pqueue.WaitForStop();

			// Releases a waiting StartPreSync. Since the flag is marked complete, that waiter does
			// not throw for this shutdown.
			_presynccomplete = true;
			if(_presyncevent != null)
				_presyncevent.Set();
			// Closing the pause objects ends their use; callers must not wait on them after Stop.
			if(DownloadPaused != null)
				DownloadPaused.Close();
			if(UploadPaused != null)
				UploadPaused.Close();
			if(BackupUploadsPaused != null)
				BackupUploadsPaused.Close();
			if(P2PTransfersPaused != null)
				P2PTransfersPaused.Close();

			// A clean shutdown is recorded only when no integrity check is running or owed, so an
			// interrupted check is repeated on the next Start.
			if(!_integritycheckinprogress && !_integrityrequired)
			{
				_usersession.Config.SetShutdownValue();
			}

			Running = false;
		}

		public void FullBackupScanComplete()
		{
			// Starts backup position reporting once a full backup scan has finished, if it is not
			// already running.
			if(_backupPositionTimer != null && !_backupPositionTimer.Enabled)
				_backupPositionTimer.Start();
		}

		/// <summary>
		///   // Forces a hash of the file if the network transfer gets interrupted
		/// </summary>
		/// <param name="fileData"></param>
		public void HashSet(GardaliaFileData fileData)
		{
			// If the file is backed up only, doesn't need p2p, or needs uploading then use file transfers
			if(fileData.Backup || !_usersession.Config.EnableP2P || fileData.ChangeLogContains(ChangeType.Upload))
			{
				// Backup files that ShouldTransfer rejects are dropped without any upload or hash
				// update.
				if(fileData.Backup && !_usersession.MetadataHandler.ShouldTransfer(fileData))
					return;
				// A pending Upload change uses the direct upload object; everything else uses the
				// regular file upload, both on the queue matching the file's backup flag.
				if(fileData.ChangeLogContains(ChangeType.Upload))
				{
					QueueUploadSyncItem(new DirectUploadObject(_usersession, fileData), fileData.Backup);
				}
				else
				{
					QueueUploadSyncItem(new FileUploadObject(_usersession, fileData), fileData.Backup);
				}
			}
			else
			{
				// Set hash via comms queue
				QueueInfoItem(new SetHashObject(_usersession, fileData), false, fileData.Backup);
			}
		}

		/// <param name="fileData"></param>
		public void QueueForDownload(GardaliaFileData fileData)
		{
			// Create download object
			QueueDownloadSyncItem(new FileDownloadObject(_usersession, fileData), fileData.Backup);
		}

		public bool QueueForDownloadNext(GardaliaFileData fileData, out IDataTransferObject download)
		{
			// Create download object
			var newDownload = new FileDownloadObject(_usersession, fileData);
			download = newDownload;
			// True when the new download went to the front of its queue.
			if(QueueTransferNext(newDownload, fileData.Backup))
				return true;

			// If it's already queued we can still return the object
			var queue = fileData.Backup ? _backupdownloadqueue : _downloadqueue;
			// A false result may mean an equal item is already queued. FindItem returns that
			// existing item so callers can still follow its progress.
			download = queue == null ? null : queue.FindItem(newDownload);
			return download != null;
		}

		public bool QueueForUploadNext(GardaliaFileData fileData, out IDataTransferObject upload)
		{
			// Create download object
			var newUpload = new FileUploadObject(_usersession, fileData);
			upload = newUpload;
			if(QueueTransferNext(newUpload, fileData.Backup))
				return true;

			// If it's already queued we can still return the object
			upload = fileData.Backup ? _backupuploadqueue.FindItem(upload) : _uploadqueue.FindItem(upload);
			return upload != null;
		}

		/// <summary>
		/// Generates a LogFileObject and queues it.
		/// </summary>
		/// <param name="logDetails"></param>
		/// <param name="path"></param>
		public void QueueLogObject(LogDetails logDetails, string path)
		{
			var op = new LogFileObject(_usersession, logDetails, path);

			// The log goes to the backup upload queue only when the briefcase upload queue does
			// not exist. The current transfer is soft-aborted first so the log is sent next.
			if(_uploadqueue == null)
			{
				if(_backupuploadqueue.CurrentTransfer != null)
					_backupuploadqueue.CurrentTransfer.SoftAbort(true);
				QueueTransferNext(op, true);
			}
			else
			{
				if(_uploadqueue.CurrentTransfer != null)
					_uploadqueue.CurrentTransfer.SoftAbort(true);
				QueueTransferNext(op, false);
			}
		}

		public void AddEntryToStack(GardaliaFileData fileData, ChangeType type)
		{
			// Enqueue and pulse happen under the same monitor the worker waits on, so a wakeup
			// cannot be lost between its empty check and its wait.
			Monitor.Enter(_stack);
			try
			{
				_stack.Enqueue(new StackEntry { FileData = fileData, Type = type });
				// Pulses only on the empty-to-one transition. When entries already exist the
				// worker is not waiting for emptiness; it waits on the head's delay or is busy.
				if(_stack.Count == 1)
				{
					Monitor.Pulse(_stack);
				}
			}
			finally
			{
				Monitor.Exit(_stack);
			}
		}

		public bool PauseBackupCommsQueue(bool pause)
		{
			if(Running && _backupcommsqueue != null)
			{
				_backupcommsqueue.Paused = pause;
				// Returns the requested pause value, or false when not running or when no backup
				// comms queue exists.
				return pause;
			}
			return false;
		}

		public bool PauseCommsQueue(bool pause)
		{
			if(Running && _commsqueue != null)
			{
				_commsqueue.Paused = pause;
				return pause;
			}
			return false;
		}

		public void FlushBackupCommsQueue()
		{
			// Flush is delegated to the backup comms queue when one exists.
			if(_backupcommsqueue != null)
				_backupcommsqueue.Flush();
		}

		public void AbortHash(string id, string path)
		{
			// If the agent is already hashing the file, stop the hashing and remove from the hashqueue
			if(_briefcasehashqueue != null && _briefcasehashqueue.Running)
				_briefcasehashqueue.AbortHash(id, path);

			// If the agent is already hashing the file, stop the hashing and remove from the hashqueue
			if(_backuphashqueue != null && _backuphashqueue.Running)
				_backuphashqueue.AbortHash(id, path);
		}

		/// <summary>
		/// Find a transfer by a path of a local file that is currently being transferred.
		/// The transfer is removed from all queues.
		/// </summary>
		/// <param name="path"></param>
		public void AbortUploadByPath(string path, bool fromFilesystem)
		{
			if(_uploadqueue != null && _uploadqueue.Running)
				_uploadqueue.AbortByPath(path, fromFilesystem);

			if(_backupuploadqueue != null && _backupuploadqueue.Running)
				_backupuploadqueue.AbortByPath(path, fromFilesystem);

			if(_p2pqueue != null && _p2pqueue.Running)
				_p2pqueue.AbortByPath(path, fromFilesystem);
		}

		public void AbortTransfer(string id, string path, bool fromFilesystem)
		{
			// Aborts by id on both sides first, uploads and then downloads. Downloads are aborted
			// with remove false, and the path-based aborts run only when a path is given.
			AbortUpload(id, fromFilesystem);
			AbortDownload(id, false, fromFilesystem);
			if(path == null)
				return;
			AbortUploadByPath(path, fromFilesystem);
			AbortDownloadByPath(path, fromFilesystem);
		}

		/// <summary>
		/// Abort a download by File ID
		/// </summary>
		/// <param name="id"></param>
		/// <param name="remove"></param>
		public void AbortDownload(string id, bool remove, bool fromFilesystem)
		{
			if(_downloadqueue != null && _downloadqueue.Running)
				_downloadqueue.Abort(id, remove, fromFilesystem);

			if(_backupdownloadqueue != null && _backupdownloadqueue.Running)
				_backupdownloadqueue.Abort(id, remove, fromFilesystem);

			if(_p2pqueue != null && _p2pqueue.Running)
				_p2pqueue.Abort(id, fromFilesystem);
		}

		/// <summary>
		/// Abort an upload by File ID
		/// </summary>
		/// <param name="id"></param>
		public void AbortUpload(string id, bool fromFilesystem)
		{
			if(_uploadqueue != null && _uploadqueue.Running)
				_uploadqueue.Abort(id, fromFilesystem);

			if(_backupuploadqueue != null && _backupuploadqueue.Running)
				_backupuploadqueue.Abort(id, fromFilesystem);

			if(_p2pqueue != null && _p2pqueue.Running)
				_p2pqueue.Abort(id, fromFilesystem);
		}

		public bool ShouldDownloadFile(GardaliaFileData fileData, long size)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SynchronisationHandler.ShouldDownloadFile: " + (fileData == null ? null : fileData.Id) + ", " + size);
			// Missing, deleted or keep-online files are never downloaded, and an explicit Download
			// preference always wins.
			if(fileData == null || fileData.Deleted || fileData.DownloadPref == DownloadPreference.KeepOnline)
				return false;
			if(fileData.DownloadPref == DownloadPreference.Download)
				return true;
			// Extensions or ranges can hijack the normal logic
			// Validation ensures theres a minimum length, but what if something went wrong?
			var ext = fileData.FileName.GetExtensionSafe();
			// The starting answer is the global StoreLocally setting; an extension match or a size
			// limit may flip it.
			var processed = _usersession.Config.StoreLocally;
			if(!string.IsNullOrEmpty(ext))
			{
				// Storing locally consults the online-excluded list, otherwise the local-excluded
				// list. A match flips the answer away from the global default.
				var exclusions = _usersession.Config.StoreLocally ? _usersession.Config.OnlineExcludedExts : _usersession.Config.LocalExcludedExts;
				foreach(var excluded in exclusions)
				{
					// Each configured entry has a dot prepended before comparison, so the lists
					// hold bare extensions.
					if(!SyncObject.StringsMatch("." + excluded, ext))
						continue;
					processed = !_usersession.Config.StoreLocally;
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SynchronisationHandler.ShouldDownloadFile: Extension matched, shouldprocess: " + processed);
					break;
				}
			}
			// Size limits apply only when no extension rule changed the answer. A size of -1 means
			// unknown and skips them, and a limit of 0 turns that limit off.
			if(processed == _usersession.Config.StoreLocally)
			{
				if(_usersession.Config.StoreLocally && size > -1)
				{
					// Storing locally: files outside the online lower and upper limits stay
					// online.
					if(_usersession.Config.OnlineLowerLimit != 0 && size < _usersession.Config.OnlineLowerLimit)
					{
						Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SynchronisationHandler.ShouldDownloadFile: Item too small to be downloaded");
						processed = false;
					}
					else if(_usersession.Config.OnlineUpperLimit != 0 && size > _usersession.Config.OnlineUpperLimit)
					{
						Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SynchronisationHandler.ShouldDownloadFile: Item too big to be downloaded");
						processed = false;
					}
				}
				else if(size > -1)
				{
					// Not storing locally: files outside the local limits are downloaded. For
					// example, with LocalUpperLimit 1000 and no lower limit, a 5000-byte file with
					// no excluded extension returns true.
					if(_usersession.Config.LocalLowerLimit != 0 && (size < _usersession.Config.LocalLowerLimit))
					{
						Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SynchronisationHandler.ShouldDownloadFile: Item is small enough to be downloaded");
						processed = true;
					}
					else if(_usersession.Config.LocalUpperLimit != 0 && size > _usersession.Config.LocalUpperLimit)
					{
						Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SynchronisationHandler.ShouldDownloadFile: Item is big enough to be downloaded");
						processed = true;
					}
				}
			}
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SynchronisationHandler.ShouldDownloadFile: " + fileData.Id + ", shouldprocess: " + processed);
			return processed;
		}

		/// <summary>
		/// Reloads and reorders all items in the storage queues, including hash queue
		/// </summary>
		public void RePrioritize()
		{
			// Priorities are reloaded before every transfer queue is reordered, so the new order
			// uses the current extension table.
			PriorityExts = _usersession.LoadPriority();

			if(_uploadqueue != null)
				_uploadqueue.Prioritize();
			if(_backupuploadqueue != null)
				_backupuploadqueue.Prioritize();
			if(_downloadqueue != null)
				_downloadqueue.Prioritize();
			if(_backupdownloadqueue != null)
				_backupdownloadqueue.Prioritize();
		}

		/// <summary>
		/// Called each time the bandwidth is changed
		/// </summary>
		public void UpdateBandwidth()
		{
			// The comms queues refresh their encryption setting and the transfer queues their
			// bandwidth; both read the current config.
			if(_commsqueue != null)
				_commsqueue.UpdateEncryption();
			if(_backupcommsqueue != null)
				_backupcommsqueue.UpdateEncryption();
			if(_infoqueue != null)
				_infoqueue.UpdateEncryption();
			if(_downloadqueue != null)
				_downloadqueue.UpdateBandwidth();
			if(_uploadqueue != null)
				_uploadqueue.UpdateBandwidth();
			if(_backupdownloadqueue != null)
				_backupdownloadqueue.UpdateBandwidth();
			if(_backupuploadqueue != null)
				_backupuploadqueue.UpdateBandwidth();
		}

		#region Pause methods

		public void PauseTransfers()
		{
			// Only queues not already paused are touched, so repeated calls leave state and wait
			// objects unchanged.
			if(_downloadqueue != null && !_downloadqueue.Paused)
			{
				_downloadqueue.Paused = true;
				_statusMonitorLock.EnterReadLock();
				try
				{
					if(_statusMonitor != null)
					{
						_statusMonitor.DownloadsPaused = true;
					}
				}
				finally
				{
					_statusMonitorLock.ExitReadLock();
				}
				// Resetting the wait object blocks anything that waits for downloads to be
				// allowed.
				DownloadPaused.Reset();
			}

			if(_uploadqueue != null && !_uploadqueue.Paused)
			{
				_uploadqueue.Paused = true;
				_statusMonitorLock.EnterReadLock();
				try
				{
					if(_statusMonitor != null)
					{
						_statusMonitor.UploadsPaused = true;
					}
				}
				finally
				{
					_statusMonitorLock.ExitReadLock();
				}
				UploadPaused.Reset();
			}

			if(_backupuploadqueue != null && !_backupuploadqueue.Paused)
			{
				_backupuploadqueue.Paused = true;
				_statusMonitorLock.EnterReadLock();
				try
				{
					if(_statusMonitor != null)
					{
						_statusMonitor.BackupUploadsPaused = true;
					}
				}
				finally
				{
					_statusMonitorLock.ExitReadLock();
				}
				BackupUploadsPaused.Reset();
			}
		}

		public bool PauseBackupUploadQueue()
		{
			// Toggles and returns the new paused state, or false when no backup upload queue
			// exists.
			if(_backupuploadqueue == null)
				return false;
			if(_backupuploadqueue.Paused)
			{
				_backupuploadqueue.Paused = false;
				BackupUploadsPaused.Set();
			}
			else
			{
				_backupuploadqueue.Paused = true;
				BackupUploadsPaused.Reset();
			}
			// The monitor is updated after the toggle, so it shows the state just set.
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					_statusMonitor.BackupUploadsPaused = _backupuploadqueue.Paused;
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
			return _backupuploadqueue.Paused;
		}

		public bool PauseP2PQueue()
		{
			if(_p2pqueue == null)
				return false;
			if(_p2pqueue.Paused)
			{
				_p2pqueue.Paused = false;
				P2PTransfersPaused.Set();
			}
			else
			{
				_p2pqueue.Paused = true;
				P2PTransfersPaused.Reset();
			}
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					_statusMonitor.LanTransfersPaused = _p2pqueue.Paused;
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
			return _p2pqueue.Paused;
		}

		public bool PauseUploadQueue()
		{
			if(_uploadqueue == null)
				return false;
			if(_uploadqueue.Paused)
			{
				_uploadqueue.Paused = false;
				UploadPaused.Set();
			}
			else
			{
				_uploadqueue.Paused = true;
				UploadPaused.Reset();
			}
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					_statusMonitor.UploadsPaused = _uploadqueue.Paused;
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
			return _uploadqueue.Paused;
		}

		public bool PauseDownloadQueue()
		{
			if(_downloadqueue == null)
				return false;
			if(_downloadqueue.Paused)
			{
				_downloadqueue.Paused = false;
				DownloadPaused.Set();
			}
			else
			{
				_downloadqueue.Paused = true;
				DownloadPaused.Reset();
			}
			_statusMonitorLock.EnterReadLock();
			try
			{
				if(_statusMonitor != null)
				{
					_statusMonitor.DownloadsPaused = _downloadqueue.Paused;
				}
			}
			finally
			{
				_statusMonitorLock.ExitReadLock();
			}
			return _downloadqueue.Paused;
		}

		public void ResumeTransfers()
		{
			// Mirror of PauseTransfers: only paused queues are resumed, and their wait objects are
			// set so blocked waiters continue.
			if(_downloadqueue != null && _downloadqueue.Paused)
			{
				_downloadqueue.Paused = false;
				_statusMonitorLock.EnterReadLock();
				try
				{
					if(_statusMonitor != null)
					{
						_statusMonitor.DownloadsPaused = false;
					}
				}
				finally
				{
					_statusMonitorLock.ExitReadLock();
				}
				DownloadPaused.Set();
			}

			if(_uploadqueue != null && _uploadqueue.Paused)
			{
				_uploadqueue.Paused = false;
				_statusMonitorLock.EnterReadLock();
				try
				{
					if(_statusMonitor != null)
					{
						_statusMonitor.UploadsPaused = false;
					}
				}
				finally
				{
					_statusMonitorLock.ExitReadLock();
				}
				UploadPaused.Set();
			}

			if(_backupuploadqueue != null && _backupuploadqueue.Paused)
			{
				_backupuploadqueue.Paused = false;
				_statusMonitorLock.EnterReadLock();
				try
				{
					if(_statusMonitor != null)
					{
						_statusMonitor.BackupUploadsPaused = false;
					}
				}
				finally
				{
					_statusMonitorLock.ExitReadLock();
				}
				BackupUploadsPaused.Set();
			}
		}
		#endregion

		#region P2P methods

		/// <summary>
		/// Called when we update our P2P states, will restart handler if needed. Can also shut it off if disabled.
		/// </summary>
		public void UpdateP2P()
		{
			try
			{
				// Disabling P2P stops the handler and flushes the P2P queue. Enabling it restarts
				// a stopped handler.
				if(_p2pHandler != null && _p2pHandler.Running && !_usersession.Config.EnableP2P)
				{
					_p2pHandler.Stop();
					_p2pqueue.Flush();
				}
				else if(_p2pHandler != null && !_p2pHandler.Running && _usersession.Config.EnableP2P)
				{
					_p2pHandler.Start();
				}
				// The monitor's LAN flag follows the config setting, not the handler's connection
				// state.
				_statusMonitorLock.EnterReadLock();
				if(_statusMonitor != null)
				{
					_statusMonitor.LanTransferOnline = _usersession.Config.EnableP2P;
				}
				_statusMonitorLock.ExitReadLock();
			}
			catch(Exception e)
			{
				_usersession.LogEvent(this, e.ToString());
			}
		}

		/// <summary>
		/// Sets an updated list of excluded peers, this will be refreshed the next time a connection is instantiated.
		/// </summary>
		/// <param name="peers"></param>
		public void SetExcludedPeers(List<string> peers)
		{
			// Copies the list into a new ArrayList; the handler's previous exclusion list is
			// replaced.
			_p2pHandler.ExcludedPeers = new ArrayList(peers);
		}

		/// <summary>
		/// Updates peer details
		/// </summary>
		/// <param name="username"></param>
		public void UpdateP2PUsername(string username)
		{
			if(_p2pHandler != null)
				_p2pHandler.UpdateDetails(new PeerInfo(_usersession.Config.ClientIdent, Environment.MachineName, username));
		}

		/// <summary>
		/// Returns a list of peers
		/// </summary>
		/// <returns></returns>
		public PeerInfo[] GetPeerList()
		{
			// Returns a copy of the peer array, or an empty array when there is no handler.
			return _p2pHandler == null ? new PeerInfo[] { } : (PeerInfo[])_p2pHandler.PeerList.Clone();
		}

		/// <summary>
		/// Called from the settings dialog.
		/// </summary>
		/// <param name="clientIdent"></param>
		/// <param name="excluded"></param>
		public void ChangePeerEnabledState(string clientIdent, bool excluded)
		{
			if(_p2pHandler != null)
			{
				_p2pHandler.ChangePeerEnabledState(clientIdent, excluded);
				// The handler's updated exclusion list is written back to metadata, so Start
				// reloads the same exclusions.
				_usersession.MetadataHandler.WriteExcludedPeerList((string[])_p2pHandler.ExcludedPeers.ToArray(typeof(string)));
			}
		}
		#endregion

		#region Misc Methods

		#region Integrity Check

		/// <summary>
		/// Runs an integrity check.
		/// </summary>
		/// <param name="checkDialog"></param>
		/// <param name="closeOnExit"></param>
		/// <returns></returns>
		public bool RunIntegrityCheck(IIntegrityCheckDialog checkDialog, bool closeOnExit)
		{
			//Make sure handlers wake up.
			Thread.Sleep(10000);
			// Marks the handler running and reloads priorities, since this can run after Stop or
			// before Start.
			Running = true;
			PriorityExts = _usersession.LoadPriority();
			//Restart the communication queues
			if(_commsqueue != null && !_commsqueue.Running)
			{
				// Restarts stopped comms queues with the requeue handler attached, because both
				// integrity checks are queued on them.
				_commsqueue.OnPreProcessReQueuedItems += CommsQueuePreProcessingRequeuedItemsHandler;
				_commsqueue.Start();
			}
			if(_backupcommsqueue != null && !_backupcommsqueue.Running)
				_backupcommsqueue.Start();

			//Stop the notifications systems - We've done an integrity check before but something must have gone awol.
			bool restartlivesync = false;
			// The file system watcher is stopped while checking, so local changes cannot queue new
			// work, and it is restarted at the end only if it was running.
			if(_usersession.FileSystem != null && _usersession.FileSystem.Running)
			{
				restartlivesync = true;
				_usersession.FileSystem.Stop();
			}
			// From here the online handler will not restart the sync timer, so no downsync
			// competes with the check.
			_integritycheckinprogress = true;
			#region Stop Queues & Timers
			//Stop all other communication queues.
			if(_backupuploadqueue != null && _backupuploadqueue.Running)
			{
				// The backup transfer queues, the info queue and both hash queues are stopped; the
				// briefcase transfer queues are left running.
				_backupuploadqueue.Stop();
			}
			if(_backupdownloadqueue != null && _backupdownloadqueue.Running)
			{
				_backupdownloadqueue.Stop();
			}
			if(_infoqueue != null && _infoqueue.Running)
			{
				_infoqueue.Stop();
			}
			//Stop hash system if not already stopped.
			if(_briefcasehashqueue != null && _briefcasehashqueue.Running)
			{
				_briefcasehashqueue.Stop();
			}
			if(_backuphashqueue != null && _backuphashqueue.Running)
			{
				_backuphashqueue.Stop();
			}
			//Clear the queues
			if(_commsqueue != null)
			{
				// Both comms queues are emptied, so only the integrity objects run on them.
				_commsqueue.Clear();
			}
			if(_backupcommsqueue != null)
			{
				_backupcommsqueue.Clear();
			}
#endregion
			#region Retrieve User Settings

			//Reload server config options.
			RetrieveServerConfig();

			#endregion

			#region Check Running Status

			// Running may have been cleared by a concurrent Stop. The dialog then shows an error,
			// waits for the user and closes with false.
			if(!Running)
			{
				if(!checkDialog.ErrorShown)
					checkDialog.ShowError();
				if(checkDialog.ErrorShown)
					checkDialog.WaitEvent.WaitOne();
				checkDialog.ForceClose();
				return false;
			}

			#endregion

			// New check objects are created on every run, and their progress, status and error
			// events are wired straight to the dialog.
			_integritycheck = new IntegrityCheckStream(_usersession);
			_integritycheck.OnUpdateProgress += checkDialog.UpdateProgress;
			_integritycheck.OnUpdateStatus += checkDialog.UpdateStatus;
			_integritycheck.OnSetUnknownProgress += checkDialog.SetUnknownProgress;
			_integritycheck.ShowError += checkDialog.ShowError;

			_backupcheck = new BackupIntegrityCheck(_usersession) { IsBackup = true };
			_backupcheck.OnUpdateProgress += checkDialog.UpdateProgress;
			_backupcheck.OnUpdateStatus += checkDialog.UpdateStatus;
			_backupcheck.ShowError += checkDialog.ShowError;
			var Succeeded = 0;

			#region Check Internal Copy of Metadata
			// Local metadata is repaired first. If that fails the user may choose retry, which
			// restarts the integrity process, and this call returns false.
			if(!_usersession.MetadataHandler.CheckAndRepairInternals())
			{
				
				if(!checkDialog.ErrorShown)
					checkDialog.ShowError();
				if(checkDialog.ErrorShown)
					checkDialog.WaitEvent.WaitOne();
				if(checkDialog.Retry)
				{
					_usersession.RestartIntegrity();
				}
				checkDialog.ForceClose();
				return false;
			}
			#endregion

			#region Backup Integrity Check
			if(_usersession.Config.EnableBackup)
			{
				// The backup check first runs locally. Only when that succeeds is it queued on the
				// backup comms queue, at most INTEGRITY_RETRY times.
				_backupcheck.StartIntegrityCheck();
				if(_backupcheck.Success)
				{
					while(Succeeded++ < INTEGRITY_RETRY && Running)
					{
						if(!_backupcommsqueue.IsOffline)
						{
							_backupcheck.Reset();
							QueueSyncItem(_backupcheck, true, true);
							_backupcheck.WaitForFinish(true);
							// A timed-out check is waited on again while the backup connection
							// stays online, instead of being queued again.
							while(_backupcheck.TimedOut && !_backupcommsqueue.IsOffline)
							{
								_backupcheck.WaitForFinish(true);
							}
						}
						// A failure that was not an abort is retried while online; success, an
						// abort or going offline ends the loop.
						if((!_backupcheck.Success && !_backupcheck.Aborted) && !_backupcommsqueue.IsOffline)
							continue;
						break;
					}
				}

				if(!_backupcheck.Success && !checkDialog.ErrorShown)
					checkDialog.ShowConnectionError();
				if(checkDialog.ErrorShown)
					checkDialog.WaitEvent.WaitOne();
				if(checkDialog.Retry)
				{
					_usersession.RestartIntegrity();
				}

				// A failed backup check ends the whole run with false; the L-drive check is not
				// attempted.
				if(!_backupcheck.Success)
				{
					checkDialog.ForceClose();
					return false;
				}
			}
			#endregion
			#region LDrive Integrity Check
			Succeeded = 0;
			if(_usersession.Config.HasLDrive)
			{
				while(Succeeded++ < INTEGRITY_RETRY && Running)
				{
					if(!_commsqueue.IsOffline)
					{
						// The first phase streams server state, queued with Reset(true) at most
						// INTEGRITY_RETRY times. Success, an abort or going offline stops the
						// retries.
						_integritycheck.Reset(true);
						QueueSyncItem(_integritycheck, true, false);
						_integritycheck.WaitForFinish(false);
					}
					if(_integritycheck.Success || _integritycheck.Aborted || _commsqueue.IsOffline)
						break;
				}

				if(_integritycheck.Success)
				{
					// The local comparison runs only after the stream succeeded. If it passes, a
					// second pass is queued with Reset(false), and only its success sets
					// _commitintegritytime.
					_integritycheck.StartIntegrityCheck();
					if(_integritycheck.IntegrityCheckSuccess)
					{
						if(!_commsqueue.IsOffline)
						{
							_integritycheck.Reset(false);
							QueueSyncItem(_integritycheck, true, false);
							_integritycheck.WaitForFinish(false);
						}
						if(_integritycheck.IntegrityCheckSuccess)
							_commitintegritytime = true;
					}
				}

				if(!_integritycheck.IntegrityCheckSuccess && !checkDialog.ErrorShown)
					checkDialog.ShowConnectionError();
				if(checkDialog.ErrorShown)
					checkDialog.WaitEvent.WaitOne();
				if(checkDialog.Retry)
				{
					_usersession.RestartIntegrity();
				}
			}
			#endregion

			// Any failed enabled check closes the dialog and returns false.
			// _integritycheckinprogress stays true, so Stop will not record a clean shutdown.
			if((_usersession.Config.HasLDrive && !_integritycheck.IntegrityCheckSuccess) ||
				(_usersession.Config.EnableBackup && !_backupcheck.Success))
			{
				checkDialog.ForceClose();
				return false;
			}
			_integritycheckinprogress = false;

			// Items the check queued are still pending. The user is told sync continues, the
			// empty-queue notice is armed, and the sync time is committed only after a later
			// downsync finishes.
			if((_usersession.Config.HasLDrive && _commsqueue.ItemCount > 0) || (_usersession.Config.EnableBackup && _backupcommsqueue.ItemCount > 0))
			{
				_alertonempty = true;
				checkDialog.SetComplete(false);
				checkDialog.WaitEvent.WaitOne();
				ShouldCommitSyncTime = true;
			}
			else
			{
				// Nothing pending, so the server time is committed at once at the front of the
				// briefcase comms queue.
				var commitST = new CommitServerTime(_usersession, ServerTimeType.Sync);
				QueueSyncItem(commitST, true, false);

				checkDialog.SetComplete(true);
				checkDialog.WaitEvent.WaitOne();
			}

			// Restart the hash queues
			if(_briefcasehashqueue != null)
				_briefcasehashqueue.Start();
			if(_backuphashqueue != null)
				_backuphashqueue.Start();
			// Restarts backup components to match the config, which also restarts the backup
			// transfer and hash queues stopped above.
			UpdateRunningQueues();

			//Restart proflesystem watcher
			if(restartlivesync)
			{
				_usersession.FileSystem.Start();
				// A fresh transfer server lookup reconnects transfer queues once the watcher is
				// back.
				GetTransferServer();
			}
			_integrityrequired = false;

			return true;
		}
		#endregion

		public object[] MoveRequeuedItems()
		{
			// Moves the requeued items out of the briefcase comms queue; an empty array is
			// returned when that queue does not exist.
			return _commsqueue != null ? _commsqueue.MoveRequeueItems() : new SyncObject[0];
		}

		public void AddRequeuedItems(object[] items)
		{
			var syncObjects = new List<SyncObject>();
			if(_commsqueue != null)
			{
				for(int i = 0; i < items.Length; i++)
				{
					// Entries that are not SyncObjects are skipped. Kept ones are reattached to
					// this session, since they may have been created by another session.
					var syncObject = items[i] as SyncObject;
					if(syncObject == null)
						continue;
					syncObject.SetUserSession(_usersession);
					syncObjects.Add(syncObject);
				}
				// SyncStart is set from PreSyncTime, so the requeue preprocessing handler queues a
				// downsync from the pre-sync point after these items.
				_usersession.Config.SyncStart = _usersession.Config.PreSyncTime;
				_commsqueue.AddItemBatch(syncObjects.ToArray());
			}
		}

		/// <summary>
		///  Queues a task to update our cached copy of the address book.
		/// </summary>
		/// <returns></returns>
		public List<AddressBookEntry> GetAddressBook()
		{
			var request = new GetAddressBook(_usersession);
			// Blocking request: queued at the front and waited on. A timeout or failure returns
			// null, so callers must treat null as a failed request and not as an empty address
			// book.
			QueueSyncItem(request, true, false);
			request.WaitForFinish(true);
			if(request.TimedOut || !request.Success)
				return null;
			return request.Entries;
		}

		public bool GetBusinessShareDetails(GardaliaFileData fileData, out ShareDetails share, out List<Account> shareAccounts)
		{
			share = null;
			shareAccounts = null;
			var sync = new GetBusinessShareInfo(_usersession, fileData);
			QueueSyncItem(sync, true, false);
			sync.WaitForFinish(true);
			if(sync.TimedOut || !sync.Success)
				return false;
			share = sync.Share;
			shareAccounts = sync.Accounts;
			return true;
		}

		public ShareDetails[] GetExistingShareInfo(SharedFile[] files)
		{
			var sync = new GetShareInfo(_usersession, files);
			QueueSyncItem(sync, true, false);
			sync.WaitForFinish(true);
			if(sync.TimedOut || !sync.Success)
				return null;
			return sync.ShareInformation;
		}

		public bool CreateBusinessShare(GardaliaFileData toShare, string sharename, ShareType sharetype, List<AddressBookEntry> users, string message, out ShareDetails newshare, out List<Account> newusers)
		{
			newshare = null;
			newusers = null;
			try
			{
				// If its an empty Share (not a share) we remove the business share instead of creating a new one
				if((short)sharetype == 0)
				{
					// A share type of zero removes the existing business share, and success
					// returns a ShareDetails carrying only the file id and name with an empty
					// account list.
					var sharedFile = new SharedFile{ShareID = toShare.ShareId, FileID = toShare.Id};
					var op = new DeleteShare(_usersession, sharedFile);
					QueueSyncItem(op, true, false);
					op.WaitForFinish(true);
					if(op.TimedOut || !op.Success)
						return false;
					newshare = new ShareDetails{FileId = toShare.Id, ShareName = sharename};
					newusers = new List<Account>();
					return true;
				}

				// The share is created as view-only with an empty address list; the invited users
				// are passed separately.
				var shareinfo = new ShareInfo(toShare.Id, sharename, new string[0], sharetype, message, SharePermission.ViewOnly, true) { ShareId = toShare.ShareId };
				var obj = new AddNewBusinessShare(_usersession, shareinfo, users);
				QueueSyncItem(obj, true, false);
				obj.WaitForFinish(true);
				if(obj.TimedOut || !obj.Success)
					return false;

				newshare = obj.Share;
				newusers = obj.Accounts;
				return true;
			}
			catch(Exception ex)
			{
				_usersession.LogEvent(this, ex.ToString());
				return false;
			}
		}

		public bool RemoveShare(GardaliaFileData[] files)
		{
			// Every file is tried even after a failure; the result is false if any deletion failed
			// or threw.
			var success = true;
			foreach(var fileData in files)
			{
				try
				{
					var sharedFile = new SharedFile{ ShareID = fileData.ShareId, FileID = fileData.Id };
					var op = new DeleteShare(_usersession, sharedFile);
					QueueSyncItem(op, true, false);
					op.WaitForFinish(true);
					if(op.TimedOut || !op.Success)
						success = false;
				}
				catch(Exception ex)
				{
					_usersession.LogEvent(this, ex.ToString());
					success = false;
				}
			}
			return success;
		}

		public SharedFile[] ShareFile(GardaliaFileData[] files, ShareType type, string[] addresses, string personalmessage, bool storeAddresses)
		{
			try
			{
				var shareinfo = new List<ShareInfo>();
				foreach(var fileData in files)
				{
					var si = new ShareInfo(fileData.Id, "", addresses, type, personalmessage, SharePermission.ViewOnly, storeAddresses) { ShareId = fileData.ShareId };
					shareinfo.Add(si);
				}
				var op = new AddNewShare(_usersession, shareinfo.ToArray());
				QueueSyncItem(op, true, false);
				op.WaitForFinish(true);
				// Any failed share in the batch makes the whole call return null.
				if(op.TimedOut || !op.Success || op.FailedCount > 0)
					return null;

				return op.Shares;
			}
			catch(Exception ex)
			{
				_usersession.LogEvent(this, ex.ToString());
				return null;
			}
		}

		/// <summary>
		/// Editable config options can be updated through this functionality.
		/// This covers refreshing of download/upload locations.
		/// </summary>
		public void RetrieveServerConfig()
		{
			try
			{
				// Each of the three refreshes has its own try, so a failure in one does not skip
				// the others.
				using(var wc = new WebClient())
				{
					var data = wc.DownloadString(GARDALIASERVERCONFIGURL);
					if(!String.IsNullOrEmpty(data))
					{
						_usersession.MetadataHandler.SetPartialConfig(data);
					}
				}
			}
			catch
			{
				// ignored
			}
			try
			{
				_usersession.MetadataHandler.SetBackupExclusions(GetBackupExclusions());
			}
			catch
			{
				// ignored
			}
			try
			{
				var details = GetBillingDetails();
				// New billing details are accepted when none are stored or when their renewal date
				// is not earlier than the stored one. Anything else, including a null result, is
				// logged as bad and ignored.
				if(details != null && (_usersession.Config.BillingDetails == null))
					_usersession.Config.BillingDetails = details;
				else if(details != null && details.RenewalDate >= _usersession.Config.BillingDetails.RenewalDate)
					_usersession.Config.BillingDetails = details;
				else
					_usersession.LogEvent(this, "Got bad billing details from the server");
			}
			catch
			{
				// ignored
			}
		}

		public FileComment[] RetrieveFileComments(GardaliaFileData file)
		{
			try
			{
				var op = new RetrieveFileComments(_usersession, file);
				QueueSyncItem(op, true, false);
				op.WaitForFinish(true);
				// Returns null on timeout, failure or any failed sub-operation; callers cannot
				// tell these cases apart.
				if(op.TimedOut || !op.Success || op.FailedCount > 0)
					return null;
				return op.Comments;
			}
			catch(Exception ex)
			{
				_usersession.LogEvent(this, ex.ToString());
				return null;
			}
		}

		public bool AddFileComment(GardaliaFileData file, string comment, out FileComment newComment)
		{
			newComment = null;
			try
			{
				var op = new AddNewFileComment(_usersession, file, comment);
				QueueSyncItem(op, true, false);
				op.WaitForFinish(false);
				if(op.TimedOut || !op.Success || op.FailedCount > 0)
					return false;
				newComment = op.NewComment;
				return true;
			}
			catch(Exception ex)
			{
				_usersession.LogEvent(this, ex.ToString());
				return false;
			}
		}

		public bool RemoveFileComment(GardaliaFileData file, int commentId)
		{
			try
			{
				var op = new RemoveFileComment(_usersession, file, commentId);
				QueueSyncItem(op, true, false);
				op.WaitForFinish(false);
				if(op.TimedOut || !op.Success || op.FailedCount > 0)
					return false;

				return true;
			}
			catch(Exception ex)
			{
				_usersession.LogEvent(this, ex.ToString());
				return false;
			}
		}

		public bool UpdateClientNasCount(int nasCount)
		{
			try
			{
				var op = new UpdateClientNasCount(_usersession, nasCount);
				// Sent on the backup comms queue, so it needs backup to be enabled or it is
				// completed unqueued.
				QueueSyncItem(op, true, true);
				op.WaitForFinish(false);
				if(op.TimedOut || !op.Success || op.FailedCount > 0)
					return false;
				return true;
			}
			catch(Exception ex)
			{
				_usersession.LogEvent(this, ex.ToString());
				return false;
			}
		}

		public bool RetrieveAccountSettings(out AccountSettings accountSettings, out DeviceCount deviceCount)
		{
			accountSettings = null;
			deviceCount = null;
			try
			{
				var op = new GetAccountSettings(_usersession);
				// Also goes through the backup comms queue, so it depends on backup being enabled.
				QueueSyncItem(op, true, true);
				op.WaitForFinish(false);
				if(op.TimedOut || !op.Success || op.FailedCount > 0)
					return false;
				accountSettings = op.AccountSettings;
				deviceCount = op.DeviceCount;
				return true;
			}
			catch(Exception ex)
			{
				_usersession.LogEvent(this, ex.ToString());
				return false;
			}
		}

		public LinkedAccount[] GetLinkedAccounts()
		{
			var requestAccounts = new GetLinkedAccountsObject(_usersession);
			QueueSyncItem(requestAccounts, true, false);
			requestAccounts.WaitForFinish(true);
			// Accounts on success, null otherwise, including on timeout.
			return requestAccounts.Success ? requestAccounts.Accounts : null;
		}

		/// <summary>
		/// Updates the statusmonitor dialog
		/// </summary>
		/// <param name="statusMonitor"></param>
		public void AssignStatusEvents(IStatusMonitorDialog statusMonitor)
		{
			// Every query and command delegate is wired before the reference is published, so the
			// handlers that read _statusMonitor never see a half-wired monitor.
			statusMonitor.GetGeneralSyncState += () => SyncStatus;
			statusMonitor.GetLastBriefcaseOperations += StatusGetLastCommOperations;
			statusMonitor.GetLastBackupOperations += StatusGetLastBackupOperations;
			statusMonitor.GetTopUploadObjects += StatusGetTopUploads;
			statusMonitor.GetTopDownloadObjects += StatusGetTopDownloads;
			statusMonitor.GetTopBackupUploadObjects += StatusGetTopBackupUploads;
			statusMonitor.GetTopLanDownloads += StatusGetTopLanDownloads;
			statusMonitor.GetBackupHashQueueSize += () => _backuphashqueue == null ? 0 : _backuphashqueue.ItemCount;
			statusMonitor.GetBackupUploadPosition += GetBackupUploadPosition;
			statusMonitor.GetBriefcaseDownloadPosition += GetBriefcaseDownloadPosition;
			statusMonitor.GetBriefcaseUploadPosition += GetBriefcaseUploadPosition;
			statusMonitor.DeferBackupUpload += DeferBackupUpload;
			statusMonitor.CancelBackupUpload += CancelBackupUpload;
			statusMonitor.DeferBriefcaseDownload += DeferBriefcaseDownload;
			statusMonitor.CancelBriefcaseDownload += CancelBriefcaseDownload;
			statusMonitor.DeferBriefcaseUpload += DeferBriefcaseUpload;
			statusMonitor.CancelBriefcaseUpload += CancelBriefcaseUpload;
			statusMonitor.GetBackupUploadQueueItemAt += GetBackupUploadQueueItemAt;
			statusMonitor.GetBriefcaseDownloadQueueItemAt += GetBriefcaseDownloadQueueItemAt;
			statusMonitor.GetBriefcaseUploadQueueItemAt += GetBriefcaseUploadQueueItemAt;
			statusMonitor.GetLanTransferQueueItemAt += GetLanTransferQueueItemAt;
			// Pause flags are the negation of IsSet, since a set wait object means running.
			statusMonitor.DownloadsPaused = !DownloadPaused.IsSet;
			statusMonitor.UploadsPaused = !UploadPaused.IsSet;
			statusMonitor.BackupUploadsPaused = !BackupUploadsPaused.IsSet;
			statusMonitor.LanTransfersPaused = !P2PTransfersPaused.IsSet;
			// The LAN flag shows the handler's live connection state, and is false when P2P is
			// missing or stopped.
			statusMonitor.LanTransferOnline = _p2pHandler != null && _p2pHandler.Running ? _p2pHandler.Connected : false;
			if(_downloadqueue != null)
			{
				_downloadqueue.OnItemAddedToQueue += statusMonitor.ItemAddedToBriefcaseDownloadQueue;
				_downloadqueue.OnQueueCountChanged += statusMonitor.BriefcaseDownloadQueueCountChanged;
			}
			if(_uploadqueue != null)
			{
				_uploadqueue.OnItemAddedToQueue += statusMonitor.ItemAddedToBriefcaseUploadQueue;
				_uploadqueue.OnQueueCountChanged += statusMonitor.BriefcaseUploadQueueCountChanged;
			}
			if(_backupuploadqueue != null)
			{
				_backupuploadqueue.OnItemAddedToQueue += statusMonitor.ItemAddedToBackupUploadQueue;
				_backupuploadqueue.OnQueueCountChanged += statusMonitor.BackupUploadQueueCountChanged;
			}
			// The monitor is seeded with any transfer already in progress, because the begin
			// events for those have already fired.
			if(_downloadqueue != null && _downloadqueue.CurrentTransfer != null)
			{
				statusMonitor.SetCurrentDownload(_downloadqueue.CurrentTransfer, _downloadqueue.ItemCount);
			}
			if(_uploadqueue != null && _uploadqueue.CurrentTransfer != null)
			{
				statusMonitor.SetCurrentUpload(_uploadqueue.CurrentTransfer, _uploadqueue.ItemCount);
			}
			if(_backupuploadqueue != null && _backupuploadqueue.CurrentTransfer != null)
			{
				statusMonitor.SetCurrentBackupUpload(_backupuploadqueue.CurrentTransfer, _backupuploadqueue.ItemCount);
			}
			if(_p2pqueue != null && _p2pqueue.Running)
			{
				_p2pqueue.OnQueueCountChanged += statusMonitor.LanTransferQueueCountChanged;
				statusMonitor.SetP2PDownload(_p2pqueue.CurrentTransfer, _p2pqueue.ItemCount);
				var uploads = _p2pqueue.Uploads;
				foreach(IDataTransferObject o in uploads)
				{
					statusMonitor.SetP2PUpload(o);
				}
			}
			// Publishing under the write lock waits for any handler currently reading the old
			// reference.
			_statusMonitorLock.EnterWriteLock();
			_statusMonitor = statusMonitor;
			_statusMonitorLock.ExitWriteLock();
		}

		/// <summary>
		/// Removes the statusmonitor dialog
		/// </summary>
		/// <param name="statusMonitor"></param>
		public void RemoveStatusEvents(IStatusMonitorDialog statusMonitor)
		{
			if(_backupuploadqueue != null)
			{
				_backupuploadqueue.OnItemAddedToQueue -= statusMonitor.ItemAddedToBackupUploadQueue;
				_backupuploadqueue.OnQueueCountChanged -= statusMonitor.BackupUploadQueueCountChanged;
			}
			if(_uploadqueue != null)
			{
				_uploadqueue.OnItemAddedToQueue -= statusMonitor.ItemAddedToBriefcaseUploadQueue;
				_uploadqueue.OnQueueCountChanged -= statusMonitor.BriefcaseUploadQueueCountChanged;
			}
			if(_downloadqueue != null)
			{
				_downloadqueue.OnItemAddedToQueue -= statusMonitor.ItemAddedToBriefcaseDownloadQueue;
				_downloadqueue.OnQueueCountChanged -= statusMonitor.BriefcaseDownloadQueueCountChanged;
			}
			if(_p2pqueue != null)
			{
				_p2pqueue.OnQueueCountChanged -= statusMonitor.LanTransferQueueCountChanged;
			}
			statusMonitor.GetBackupUploadPosition -= GetBackupUploadPosition;
			statusMonitor.GetBriefcaseDownloadPosition -= GetBriefcaseDownloadPosition;
			statusMonitor.GetBriefcaseUploadPosition -= GetBriefcaseUploadPosition;
			statusMonitor.DeferBackupUpload -= DeferBackupUpload;
			statusMonitor.CancelBackupUpload -= CancelBackupUpload;
			statusMonitor.DeferBriefcaseDownload -= DeferBriefcaseDownload;
			statusMonitor.CancelBriefcaseDownload -= CancelBriefcaseDownload;
			statusMonitor.DeferBriefcaseUpload -= DeferBriefcaseUpload;
			statusMonitor.CancelBriefcaseUpload -= CancelBriefcaseUpload;
			statusMonitor.GetBackupUploadQueueItemAt -= GetBackupUploadQueueItemAt;
			statusMonitor.GetBriefcaseDownloadQueueItemAt -= GetBriefcaseDownloadQueueItemAt;
			statusMonitor.GetBriefcaseUploadQueueItemAt -= GetBriefcaseUploadQueueItemAt;
			statusMonitor.GetLanTransferQueueItemAt -= GetLanTransferQueueItemAt;
			statusMonitor.GetLastBriefcaseOperations -= StatusGetLastCommOperations;
			statusMonitor.GetLastBackupOperations -= StatusGetLastBackupOperations;
			statusMonitor.GetTopUploadObjects -= StatusGetTopUploads;
			statusMonitor.GetTopDownloadObjects -= StatusGetTopDownloads;
			statusMonitor.GetTopBackupUploadObjects -= StatusGetTopBackupUploads;
			statusMonitor.GetTopLanDownloads -= StatusGetTopLanDownloads;
			// Cleared after unhooking, under the write lock, so later queue events skip the
			// monitor.
			_statusMonitorLock.EnterWriteLock();
			_statusMonitor = null;
			_statusMonitorLock.ExitWriteLock();
		}

		/// <summary>
		/// Resolves any conflicts and queues any items so that we bring the server and client in alignment
		/// </summary>
		/// <param name="conflicts"></param>
		public void ResolveConflicts(List<Conflict> conflicts)
		{

			try
			{
				foreach(var conflict in conflicts)
				{
					// Conflicts without a chosen resolution are skipped and remain unresolved.
					if(conflict.Resolution == null)
						continue;

					// Reloaded from metadata, since the client file may have changed or been
					// deleted since the conflict was recorded.
					var clientFile = _usersession.MetadataHandler.LoadFileData(conflict.ClientFile.Id);
					// File has been deleted. No further action required.
					if(clientFile == null)
					{
						// We're already being deleted so we dont want another resolution hanging about.
						if(conflict.ClientFile.Id != conflict.ServerFile.Id)
						{
							// The server file is downsynced when the client file is gone and the
							// ids differ, so its local record matches the server again.
							SyncObject sync;
							// If - for some reason - the server is deleted, we still create/overwrite our client file just incase theres anything in the changelog that didnt match like 
							// something was uploaded that we just deleted. We need to make sure we don't re-upload by overwriting the client changelog with what was there.
							if(conflict.ServerFile.Type == FileType.File)
								sync = new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(conflict.ServerFile.Id, conflict.ServerFile.IsBackup)));
							else
								sync = new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(conflict.ServerFile.Id, conflict.ServerFile.IsBackup)));

							//Queue item to update file data with complete map info.
							QueueSyncItem(sync, true, conflict.IsBackup);
						}

						continue;
					}
					// If our client file has more changes that our server file, and the conflict doesnt resolve any content conflicts then update the file with the new info received.
					if(clientFile.ChangeLog.Length != conflict.ClientChanges.Length && conflict.Type != ConflictType.Content)
					{
						// The client changed again after the conflict was recorded, so the
						// conflict is not resolved now; the client item is requeued instead.
						SyncItem sync;
						if(conflict.ClientFile.Type == FileType.File)
						{
							if(clientFile.ChangeLogContains(ChangeType.Create))
							{
								// A pending create is sent again as a create; otherwise the item
								// is refreshed from the server.
								sync = new SyncItem(new FileCreateObject(_usersession, conflict.ClientFile.Id));
							}
							else
							{
								sync = new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(conflict.ClientFile.Id, conflict.ClientFile.IsBackup)));
							}
						}
						else
						{
							if(clientFile.ChangeLogContains(ChangeType.Create))
							{
								sync = new SyncItem(new FolderCreateObject(_usersession, conflict.ClientFile.Id));
							}
							else
							{
								sync = new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(conflict.ClientFile.Id, conflict.ClientFile.IsBackup)));
							}
						}
						//Queue item to update client file data with complete map info.
						QueueSyncItem(sync, true, clientFile.Backup);

						//Queue item to update server file data with complete map info.
						if(conflict.ServerFile != null && conflict.ServerFile.Id != conflict.ClientFile.Id)
						{
							// When the server file is a different item, it is also refreshed from
							// the server.
							var syncObj = conflict.ServerFile.Type == FileType.File
								? new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(conflict.ServerFile.Id, conflict.ServerFile.IsBackup)))
								: new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(conflict.ServerFile.Id, conflict.ServerFile.IsBackup)));
							QueueSyncItem(syncObj, true, clientFile.Backup);
						}
						continue;
					}
					// Resolve
					switch(conflict.ResolutionType)
					{
						// Content conflicts go to data conflict resolution whichever side wins,
						// and duplicates also go there; move and other resolutions go to plain
						// conflict resolution.
						case ConflictResolutionType.TakeServer:
							if(conflict.Type == ConflictType.Content)
								QueueDataConflictResolution(conflict);
							else
								QueueConflictResolution(conflict);
							break;
						case ConflictResolutionType.TakeClient:
							if(conflict.Type == ConflictType.Content)
								QueueDataConflictResolution(conflict);
							else
								QueueConflictResolution(conflict);
							break;
						case ConflictResolutionType.CreateDuplicate:
							QueueDataConflictResolution(conflict);
							break;
						case ConflictResolutionType.MoveServer:
							QueueConflictResolution(conflict);
							break;
						case ConflictResolutionType.MoveClient:
							QueueConflictResolution(conflict);
							break;
						default:
							QueueConflictResolution(conflict);
							break;
					}
				}
			}
			catch(Exception ex)
			{
				_usersession.LogEvent(this, ex.ToString());
			}
		}

		/// <summary>
		/// Runs a pre sync.
		/// </summary>
		/// <param name="presyncpanel"></param>
		public void StartPreSync(IPreSyncPanel presyncpanel)
		{
			// The panel is stored so the end-of-item handler can advance its progress.
			_presyncpanel = presyncpanel;
			// Created unsignalled; finished-downsync, requeue preprocessing, offline and Stop
			// events release it.
			_presyncevent = _usersession.Factory.GetWaitObject(false);

			// Idling is disabled and the pre-sync flag set so the queue stays connected for the
			// whole pull.
			_commsqueue.CanIdle = false;
			// Start the comms queue and open a connection.
			_commsqueue.Start();
			_commsqueue.IsPreSync = true;
			_commsqueue.OnPreProcessReQueuedItems += CommsQueuePreProcessingRequeuedItemsHandler;

			// Starts as false; only a completed path sets it true.
			_presynccomplete = false;
			// Only need to request data from the server if we have a registered callback.
			if(presyncpanel == null)
				return;
			// Its the users first time so we do a pre-sync to get all their items and then
			if(_usersession.Config.PreSyncTime.Length != 0)
			{
				// A first-time pre-sync clears the last sync time so the stream returns
				// everything.
				_usersession.Config.DeleteLastSyncTime();
				var stream = new PreSyncStreamObject(_usersession);
				stream.OnCountReceived+= (obj) => presyncpanel.SetTotal(obj);
				stream.OnItemCompleted += (obj) => presyncpanel.CompleteItem(obj);
				QueueSyncItem(stream, true, false);
				// Blocks until the whole stream is processed, and throws when it failed.
				stream.WaitForFinish(false);
				if(!stream.Success)
				{
					throw new PreSyncNotCompleteException();
				}
				// With items to process, the panel total is set and the later finished-downsync or
				// requeue event releases the wait.
				if(stream.TotalItems > 0)
				{
					presyncpanel.SetTotal(stream.TotalItems);
				}
				else if(!_commsqueue.IsOffline)
				{
					// With no items and a live connection, the pre-sync is complete at once and
					// marked finished in the config.
					_presynccomplete = true;
					_presyncevent.Set();
					_usersession.Config.SetFinishedPreSync();
				}
			}
			else if(_usersession.MetadataHandler.MapPathCreated || _usersession.Config.LastDownSync.Length == 0)
			{
				// A newly created map or no stored downsync position also needs a full pull. The
				// map flag is cleared so the next start does not repeat it.
				_usersession.Config.DeleteLastSyncTime();
				_usersession.MetadataHandler.MapPathCreated = false;
				_usersession.Config.DeleteLastSyncTime();
				var stream = new PreSyncStreamObject(_usersession);
				stream.OnCountReceived += (obj) => presyncpanel.SetTotal(obj);
				stream.OnItemCompleted += (obj) => presyncpanel.CompleteItem(obj);
				QueueSyncItem(stream, true, false);
				stream.WaitForFinish(false);
				if(!stream.Success)
				{
					throw new PreSyncNotCompleteException();
				}
				if(stream.TotalItems > 0)
				{
					presyncpanel.SetTotal(stream.TotalItems);
				}
				else if(!_commsqueue.IsOffline)
				{
					_presynccomplete = true;
					_presyncevent.Set();
					_usersession.Config.SetFinishedPreSync();
				}
			}
			else
			{
				// Neither condition holds, so nothing is pulled and the wait below returns
				// immediately.
				_presynccomplete = true;
				_presyncevent.Set();
			}

			// Wait for the listener to get the stream and exist or for an error.
			_presyncevent.WaitOne();
			_presyncevent.Close();
			_presyncevent = null;
			_commsqueue.IsPreSync = false;
			// This is important. It ensures to legacyusers that they get teamfolder permissions on the first SECOND run.
			UpdateTeamFolders(true);

			// The panel is cleared under the lock the offline handler also takes, so Finished is
			// called only for a complete pre-sync.
			lock(_presynclock)
			{
				_presyncpanel = null;
				if(_presynccomplete)
				{
					// Close pre sync form
					presyncpanel.Finished();
				}
			}

			if(!_presynccomplete)
			{
				// An incomplete pre-sync, such as one released by going offline, is reported to
				// the caller as an exception.
				throw new PreSyncNotCompleteException();
			}
		}

		public void UpdateRunningQueues()
		{
			// Does nothing until Start or RunIntegrityCheck has set Running.
			if(!Running)
			{
				return;
			}
			// Backup queues are created lazily when backup is turned on after construction.
			if(_usersession.Config.EnableBackup && _backupcommsqueue == null)
			{
				SetupBackupQueues();
			}
			// The backup comms queue, upload queue, position timer and hash queue are each started
			// or stopped to match EnableBackup.
			if(_backupcommsqueue != null && !_backupcommsqueue.Running && _usersession.Config.EnableBackup)
				_backupcommsqueue.Start();
			else if(_backupcommsqueue != null && _backupcommsqueue.Running && !_usersession.Config.EnableBackup)
				_backupcommsqueue.Stop();
			if(_backupuploadqueue != null && !_backupuploadqueue.Running && _usersession.Config.EnableBackup)
			{
				// A stopped backup upload queue is restarted through a transfer server lookup on a
				// pool thread, since it needs an endpoint and the lookup blocks.
				ThreadPool.QueueUserWorkItem(state =>
				{
					GetTransferServer();
				});
			}
			else if(_backupuploadqueue != null && _backupuploadqueue.Running && !_usersession.Config.EnableBackup)
				_backupuploadqueue.Stop();
			if(_backupPositionTimer != null && !_backupPositionTimer.Enabled && _usersession.Config.EnableBackup)
				_backupPositionTimer.Start();
			else if(_backupPositionTimer != null && _backupPositionTimer.Enabled && !_usersession.Config.EnableBackup)
				_backupPositionTimer.Stop();
			if(_backuphashqueue != null && !_backuphashqueue.Running && _usersession.Config.EnableBackup)
				_backuphashqueue.Start();
			else if(_backuphashqueue != null && _backuphashqueue.Running && !_usersession.Config.EnableBackup)
				_backuphashqueue.Stop();
		}

		public void QueueNewSnapshot()
		{
			// If we don't have or arent using backup we can ignore this
			if(_usersession.Config.VSSDisabled)
				return;
			if(_backuphashqueue != null && _backuphashqueue.Running)
			{
				_backuphashqueue.QueueNewSnapshot();
			}
		}

		public List<BackupExclusion> GetBackupExclusions()
		{
			// Returns null when backup comms are unavailable or maintenance is on.
			// RetrieveServerConfig passes this value straight to SetBackupExclusions.
			if(_backupcommsqueue == null || !_backupcommsqueue.Running || _backupcommsqueue.IsOffline || MaintenanceMode)
			{
				return null;
			}
			var sync = new GetBackupExclusions(_usersession);
			QueueSyncItem(sync, true, true);
			sync.WaitForFinish(true);
			// A timed-out request is aborted, and whatever Exclusions holds is returned.
			if(sync.TimedOut)
				sync.Abort();
			return sync.Exclusions;
		}

		public BillingDetailsWrapper GetBillingDetails()
		{
			// Requires at least one online comms queue; the briefcase queue is preferred and the
			// backup queue used otherwise.
			if((!CommsQueueOnline && !BackupCommsQueueOnline) || MaintenanceMode)
			{
				return null;
			}
			var sync = new GetBillingDetails(_usersession);
			if(CommsQueueOnline)
			{
				QueueSyncItem(sync, true, false);
			}
			else
			{
				QueueSyncItem(sync, true, true);
			}
			sync.WaitForFinish(true);
			if(sync.TimedOut)
				sync.Abort();
			return sync.Wrapper;
		}
		#endregion

		#region Accessors

		public string LogName
		{
			get { return LOGNAME; }
		}
		#endregion
		#endregion
		#endregion

		private class StackEntry
		{
			/// <summary>
			/// One pending change. Added is stamped at construction, and the stack worker compares
			/// it with StackWorkerDelay to decide when the change is processed.
			/// </summary>
			public GardaliaFileData FileData;
			public ChangeType Type;
			public DateTime Added = DateTime.Now;
		}
	}
}
