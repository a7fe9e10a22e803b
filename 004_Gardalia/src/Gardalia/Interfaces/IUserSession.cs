using System;
using System.Collections.Generic;
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
	/// <summary>
	/// A logged-in user's running session: its configuration, factory, metadata, synchronisation
	/// handler and the services they share.
	/// </summary>
	public interface IUserSession : ILogName, IRunnable
	{
		IConfiguration Config { get; }

		IFactory Factory { get; }

		IMetaDataHandler MetadataHandler { get; }

		Gardalia.Synchronisation.ISynchronisationHandlerInternal SynchronisationHandler { get; }

		ISystemTools SystemTools { get; }

		IFilesystem FileSystem { get; }

		ICoordinator Coordinator { get; }

		IDownloadHandler DownloadHandler { get; }

		INotificationManager NotificationManager { get; }

		ILogger Logger { get; }

		Account Account { get; }

		MachineIdleState IdleState { get; }

		bool IsPresyncing { get; }

		bool HasConflicts { get; }

		/// <summary>
		/// The folder the backup scan is in, for the status display.
		/// </summary>
		string ScanCurrentFolderPath { get; set; }

		/// <summary>
		/// Called when the user clicks the notification that asks for an integrity check.
		/// </summary>
		Action<bool> IntegrityCheckDelegate { get; }

		void LogEvent(object sender, string message);

		void LogEvent(object sender, string format, params object[] args);

		string GetResourceString(string key);

		Dictionary<string, int> LoadPriority();

		void RestartIntegrity();

		void SetAccount(Account account, AccountSettings settings, ThumbnailData logo);

		void AuthenticationFailed(int code, Account account);

		void HandleUpdateMessage(Message msg);

		void RebuildChangeStack(bool justRebuild);

		IPathLock LockPathForReading(string path);

		void SetFolderWatchers(bool enabled);

		ITransmittable GetComputerDetails();

		void AddConflict(ConflictFile clientFile, ConflictFile serverFile, ConflictType type, Change[] changes);

		void UpdateRunningServices();

		void RunBackupScanNow(bool userRequested);

		void AbortBackupAtPath(string path);

		void StatusGetScanDetails(out string rootPath, out DateTime? lastScan, out DateTime? nextScan, out string currentDirectory);

		void GetSummaryStats(out long totalBackupUploadPosition, out long totalBackupUploadSize,
		                     out long totalBriefcaseUploadPosition, out long totalBriefcaseUploadSize,
		                     out int totalUploadCount, out int totalDownloadCount,
		                     out int totalBackupCount, out int totalBackupUploadCount,
		                     out SyncState backupState, out SyncState briefcaseState);

		bool RetrieveNasSettings(out int clientLimit, out int nasLimit, out int clientUsage, out int nasUsage);

		string GetWebPortalURL();

		string GetWebPortalSettingsUrl();

		string GetWebPortalExclusionsUrl();

		LogDetails PrepareLogsForUpload(IFileProgress progress, string message, string username, string email, string source, out string zippath);
	}
}
