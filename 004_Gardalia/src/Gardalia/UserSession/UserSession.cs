using System;
using System.Collections.Generic;
using System.IO;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.UserSession.BackupFilter;
using Version = System.Version;
using File = System.IO.File;

namespace Gardalia.UserSession
{
	/// <summary>
	/// A logged-in user's session: builds the services from the factory, opens the metadata,
	/// runs the synchronisation handler and the backup scan, and answers the host's status calls.
	/// </summary>
	public class UserSession : IUserSession
	{
		private readonly IFactory _factory;
		private readonly IConfiguration _config;
		private readonly Version _appVersion;
		private readonly List<Conflict> _conflicts = new List<Conflict>();
		private BackupScanController _scanController;
		private Account _account;
		private AccountSettings _accountSettings;

		public UserSession(IFactory factory, IConfiguration config, Version appVersion)
		{
			_factory = factory;
			_config = config;
			_appVersion = appVersion;
			ScanRootFolderPath = string.Empty;
			ScanCurrentFolderPath = string.Empty;
			ScanRootPathStartTime = DateTime.MinValue;
		}

		#region Services

		public string LogName
		{
			get { return "UserSession"; }
		}

		public IConfiguration Config { get { return _config; } }
		public IFactory Factory { get { return _factory; } }
		public IMetaDataHandler MetadataHandler { get; private set; }
		public Gardalia.Synchronisation.ISynchronisationHandlerInternal SynchronisationHandler { get; private set; }
		public ISystemTools SystemTools { get; private set; }
		public IFilesystem FileSystem { get; set; }
		public ICoordinator Coordinator { get; private set; }
		public IDownloadHandler DownloadHandler { get; private set; }
		public INotificationManager NotificationManager { get; set; }
		public ILogger Logger { get; private set; }
		public ILocalisationManager LocalisationManager { get; private set; }
		public Account Account { get { return _account; } }
		public AccountSettings AccountSettings { get { return _accountSettings; } }
		public bool IsPresyncing { get; set; }
		public bool Running { get; private set; }

		public event Action<bool> OnComplete;

		public MachineIdleState IdleState
		{
			get
			{
				if (SystemTools == null)
					return MachineIdleState.Busy;
				return SystemTools.GetIdleTimeTicks() >= _config.IdleWait ? MachineIdleState.Idle : MachineIdleState.Busy;
			}
		}

		public bool HasConflicts
		{
			get { lock (_conflicts) return _conflicts.Count > 0; }
		}

		public Action<bool> IntegrityCheckDelegate
		{
			get { return clicked => { if (clicked) RestartIntegrity(); }; }
		}

		/* Backup scan state, shown by the status calls */
		public string ScanRootFolderPath { get; set; }
		public string ScanCurrentFolderPath { get; set; }
		public DateTime ScanRootPathStartTime { get; set; }

		#endregion

		#region Start and stop

		public void Start()
		{
			Logger = _factory.GetLogger(_config, _appVersion);
			SystemTools = _factory.GetSystemTools(this);
			LocalisationManager = _factory.GetLocalisationManager();
			Coordinator = new Coordinator();
			if (NotificationManager == null)
				NotificationManager = new MacClient.MacWrappers.TaskTrayIcon(new MacClient.MacWrappers.HostTrayIconService());
			if (FileSystem == null)
				FileSystem = new LanveVan.Filesystem(this);
			MetadataHandler = _factory.GetMetadataHandler(this);
			DownloadHandler = _factory.GetDownloadHandler(this);
			MetadataHandler.Start();
			LogEvent(this, "Metadata opened at {0}", MetadataHandler.BasePath);
			SynchronisationHandler = (Gardalia.Synchronisation.ISynchronisationHandlerInternal)_factory.GetSynchronisationHandler(this, _appVersion);
			SynchronisationHandler.Start();
			UpdateRunningServices();
			Running = true;
		}

		public void Stop()
		{
			Running = false;
			if (_scanController != null)
			{
				_scanController.Stop();
				_scanController = null;
			}
			if (SynchronisationHandler != null)
				SynchronisationHandler.Stop();
			if (MetadataHandler != null)
				MetadataHandler.Stop();
			if (Logger != null)
				Logger.FlushAll();
			if (OnComplete != null)
				OnComplete(true);
		}

		/// <summary>
		/// Starts or stops the backup scan to match the configuration.
		/// </summary>
		public void UpdateRunningServices()
		{
			if (_config.EnableBackup && _config.AllowBackup && _scanController == null)
			{
				_scanController = new BackupScanController(this);
				_scanController.Start();
			}
			else if ((!_config.EnableBackup || !_config.AllowBackup) && _scanController != null)
			{
				_scanController.Stop();
				_scanController = null;
			}
			if (SynchronisationHandler != null)
				SynchronisationHandler.UpdateRunningQueues();
		}

		#endregion

		#region Logging and resources

		public void LogEvent(object sender, string message)
		{
			ILogName named = sender as ILogName;
			if (Logger != null)
				Logger.LogEvent(named ?? this, named == null && sender != null ? sender.GetType().Name + ": " + message : message);
		}

		public void LogEvent(object sender, string format, params object[] args)
		{
			LogEvent(sender, args == null || args.Length == 0 ? format : string.Format(format, args));
		}

		public string GetResourceString(string key)
		{
			string value = LocalisationManager != null ? LocalisationManager.GetString(key) : null;
			return string.IsNullOrEmpty(value) ? key : value;
		}

		#endregion

		#region Account and server messages

		public void SetAccount(Account account, AccountSettings settings, ThumbnailData logo)
		{
			_account = account;
			_accountSettings = settings;
		}

		public void AuthenticationFailed(int code, Account account)
		{
			LogEvent(this, "Authentication failed ({0})", code);
			if (account != null)
				_account = account;
			if (NotificationManager != null)
				NotificationManager.ShowNotification(GetResourceString("AuthenticationFailed"), ToolTipIcon.Error);
		}

		public void HandleUpdateMessage(Message msg)
		{
			LogEvent(this, "Update available ({0})", msg.Code);
		}

		public ITransmittable GetComputerDetails()
		{
			return new StringWrapper(string.Format("{0}|{1}|{2}|{3}", _config.HostName, _config.OSVersion, _config.Processor, _config.Memory));
		}

		public LogDetails PrepareLogsForUpload(IFileProgress progress, string message, string username, string email, string source, out string zippath)
		{
			if (Logger != null)
				Logger.FlushAll();
			zippath = Logger != null ? Logger.LogPath1 : null;
			long size = zippath != null && File.Exists(zippath) ? new FileInfo(zippath).Length : 0;
			return new LogDetails(size, false, message, _config.OSVersion, _config.Processor, Environment.WorkingSet,
			                      Environment.Version.ToString(), 0, string.Empty, source, username, email, size > 0);
		}

		public Dictionary<string, int> LoadPriority()
		{
			var priority = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			string value = _config.Priority;
			if (string.IsNullOrEmpty(value))
				return priority;
			foreach (string group in value.Split(';'))
			{
				PriorityFileType type;
				string[] parts = group.Split('|');
				if (parts.Length != 3)
					continue;
				type = new PriorityFileType(int.Parse(parts[0]), parts[2], new System.Collections.ArrayList(parts[1].Split(',')));
				foreach (string ext in type.FileTypes)
					if (ext.Length > 0)
						priority[ext] = type.Index;
			}
			return priority;
		}

		public void RestartIntegrity()
		{
			if (SynchronisationHandler != null)
				SynchronisationHandler.RunIntegrityCheck(LanveVan.Startup.UIController.GetIntegrityCheckDialog(false, this), true);
		}

		public void AddConflict(ConflictFile clientFile, ConflictFile serverFile, ConflictType type, Change[] changes)
		{
			lock (_conflicts)
				_conflicts.Add(new Conflict(clientFile, clientFile != null ? clientFile.Name : null, serverFile, serverFile != null ? serverFile.Name : null, type, changes));
		}

		#endregion

		#region Metadata and backup

		public void RebuildChangeStack(bool justRebuild)
		{
			MetadataHandler.RebuildChangeStack(justRebuild);
		}

		public IPathLock LockPathForReading(string path)
		{
			return Coordinator.LockPathForReading(path);
		}

		public void SetFolderWatchers(bool enabled)
		{
			_config.FolderWatchersEnabled = enabled;
		}

		public void RunBackupScanNow(bool userRequested)
		{
			if (_scanController != null)
				System.Threading.ThreadPool.QueueUserWorkItem(s => _scanController.ScanAllNow(userRequested));
		}

		public void AbortBackupAtPath(string path)
		{
			if (_scanController != null)
				_scanController.AbortScanAtPath(path);
			if (SynchronisationHandler != null)
				SynchronisationHandler.AbortUploadByPath(path, true);
		}

		public bool ShowScanWarning()
		{
			if (NotificationManager != null)
				NotificationManager.ShowNotification(GetResourceString("Backup_ScanMissed"), ToolTipIcon.Warning);
			return false;
		}

		public void StatusGetScanDetails(out string rootPath, out DateTime? lastScan, out DateTime? nextScan, out string currentDirectory)
		{
			rootPath = ScanRootFolderPath;
			lastScan = _config.LastFullScan;
			nextScan = _scanController != null ? _scanController.NextScanDate : (DateTime?)null;
			currentDirectory = ScanCurrentFolderPath;
		}

		public void GetSummaryStats(out long totalBackupUploadPosition, out long totalBackupUploadSize,
		                            out long totalBriefcaseUploadPosition, out long totalBriefcaseUploadSize,
		                            out int totalUploadCount, out int totalDownloadCount,
		                            out int totalBackupCount, out int totalBackupUploadCount,
		                            out SyncState backupState, out SyncState briefcaseState)
		{
			Gardalia.Synchronisation.ISynchronisationHandlerInternal sh = SynchronisationHandler;
			totalBackupUploadPosition = totalBackupUploadSize = totalBriefcaseUploadPosition = totalBriefcaseUploadSize = 0;
			totalUploadCount = totalDownloadCount = totalBackupCount = totalBackupUploadCount = 0;
			backupState = briefcaseState = SyncState.None;
			if (sh == null)
				return;
			sh.GetBackupUploadPosition(out totalBackupUploadPosition, out totalBackupUploadSize);
			sh.GetBriefcaseUploadPosition(out totalBriefcaseUploadPosition, out totalBriefcaseUploadSize);
			totalUploadCount = sh.UploadQueueSize;
			totalDownloadCount = sh.DownloadQueueSize;
			totalBackupUploadCount = sh.BackupUploadQueueSize;
			long total, remaining;
			MetadataHandler.GetBackupSize(out total, out remaining);
			totalBackupCount = MetadataHandler.BackupSet.BackupRoots.Count;
			backupState = sh.SyncStatusBackup;
			briefcaseState = sh.SyncStatusBriefcase;
		}

		public bool RetrieveNasSettings(out int clientLimit, out int nasLimit, out int clientUsage, out int nasUsage)
		{
			clientLimit = _config.ClientLimit;
			nasLimit = _config.NasLimit;
			clientUsage = nasUsage = 0;
			AccountSettings settings;
			DeviceCount count;
			if (SynchronisationHandler == null || !SynchronisationHandler.RetrieveAccountSettings(out settings, out count) || count == null)
				return false;
			clientUsage = count.ClientCount;
			nasUsage = count.NasCount;
			return true;
		}

		#endregion

		#region Web portal

		public string GetWebPortalURL()
		{
			return string.Format("https://{0}.{1}/", _account != null && !string.IsNullOrEmpty(_account.SubDomain) ? _account.SubDomain : "www", _config.BaseDomain);
		}

		public string GetWebPortalSettingsUrl()
		{
			return GetWebPortalURL() + "settings";
		}

		public string GetWebPortalExclusionsUrl()
		{
			return GetWebPortalURL() + "settings/exclusions";
		}

		#endregion
	}
}
