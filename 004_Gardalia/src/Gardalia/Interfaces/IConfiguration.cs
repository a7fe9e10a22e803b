using System;
using System.Collections;
using System.ComponentModel;
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
	//Interface for accessing configuration.
	public interface IConfiguration : INotifyPropertyChanging, INotifyPropertyChanged
	{
		/// <summary>
		/// These flags describe the type of storage being used.
		/// </summary>
		bool IsRemovableStorage { get; }

		bool IsLocalStorage { get; }

		bool IsNetworkStorage { get; }

		bool ShowTeamFolders { get; set; }

		bool FolderWatchersEnabled { get; set; }

		bool EncryptTransfers { get; set; }

		int BrandID { get; set; }

		string BaseDomain { get; set; }

		string SupportEmail { get; set; }

		bool AllowBriefcase { get; set; }

		bool AllowBackup { get; set; }

		bool AllowSharing { get; set; }

		bool EnableBackup { get; set; }

		bool EnableBriefcase { get; set; }

		/// <summary>
		/// Has only a getter.
		/// </summary>
		bool HasLDrive { get; }
		/// <summary>
		/// Account details stored in the configuration.
		/// </summary>
		int AccountId { get; set; }

		AccountType AccountType { get; set; }

		bool EnableP2P { get; set; }

		bool IsValid { get; }

		/// <summary>
		/// Read-only interval values.
		/// </summary>
		int SyncInterval { get; }

		int BackupPositionInterval { get; }

		/// <summary>
		/// Server times are kept as raw bytes, not as DateTime values.
		/// </summary>
		byte[] SyncStart { get; set; }

		byte[] DownloadStart { get; set; }

		/// <summary>
		/// Password can be set, but Username can only be read.
		/// </summary>
		string Password { get; set; }

		string Username { get; }

		string DriveLetter { get; set; }

		/// <summary>
		/// Number of threads used by the filesystem.
		/// </summary>
		int FSThreads { get; set; }

		string CacheFolder { get; set; }

		bool IsCacheFolderSet { get; }

		bool IsDevelopment { get; set; }

		string CacheName { get; set; }

		/// <summary>
		/// The identifier assigned to this client.
		/// </summary>
		string ClientIdent { get; set; }

		string Priority { get; set; }

		string FirstName { get; set; }

		string LastName { get; set; }

		/// <summary>
		/// Read-only; these values change through CommitSyncTime and CommitDownloadTime.
		/// </summary>
		byte[] LastDownSync { get; }

		byte[] LastDownSyncShares { get; set; }

		byte[] LastDownload { get; }

		/// <summary>
		/// Set to true if the shutdown process of the client has completed successfully.
		/// </summary>
		bool DidShutdownCorrectly { get; }

		/// <summary>
		/// Bytes per second allowed to be uploaded.
		/// </summary>
		long ThrottleBytesUp { get; set; }

		/// <summary>
		/// Bytes per second allowed to be downloaded.
		/// </summary>
		long ThrottleBytesDown { get; set; }

		/// <summary>
		/// Automatically resolve any conflict found by preferring client resolutions.
		/// </summary>
		bool AutoResolve { get; set; }

		/// <summary>
		/// Controls whether file transfers are disabled.
		/// </summary>
		bool DisableTransfer { get; set; }

		/// <summary>
		/// Controls if downloads are automatically pulled from the server during down syncs.
		/// </summary>
		bool AutoDownload { get; set; }

		/// <summary>
		/// Time of the server when the system is last pre-synced.
		/// </summary>
		byte[] PreSyncTime { get; set; }

		/// <summary>
		/// Preferences for how to open online files.
		/// </summary>
		FileOpenOptions OpenOnlineFilePreference { get; set; }

		/// <summary>
		/// Time of the server when the integrity was last run.
		/// </summary>
		byte[] IntegritySyncTime { get; set; }

		/// <summary>
		/// Array of online extensions to exclude from the sync.
		/// </summary>
		string[] OnlineExcludedExts { get; set; }

		/// <summary>
		/// Array of local extensions to exclude from the sync.
		/// </summary>
		string[] LocalExcludedExts { get; set; }

		/// <summary>
		/// Mostly removed. True if large files should be automatically stored locally during the sync.
		/// </summary>
		bool StoreLocally { get; set; }

		/// <summary>
		/// file size requirements for store locally
		/// </summary>
		long OnlineLowerLimit { get; set; }
		/// <summary>
		/// The lower and upper limits on file size for storing online or locally.
		/// </summary>
		long OnlineUpperLimit { get; set; }
		long LocalLowerLimit { get; set; }
		long LocalUpperLimit { get; set; }

		/// <summary>
		/// True if the application should appear in the hashing stage of the presync.
		/// </summary>
		bool ShowHashing { get; set; }

		/// <summary>
		/// True if this is the first run of the application.
		/// </summary>
		bool FirstRun { get; set; }

		/// <summary>
		/// True if items in Upload should be cleared on application startup.
		/// </summary>
		bool ClearUpload { get; set; }

		/// <summary>
		/// Number of concurrent download threads.
		/// </summary>
		int DownloadConnections { get; set; }

		/// <summary>
		/// Number of concurrent upload threads.
		/// </summary>
		int UploadConnections { get; set; }

		/// <summary>
		/// If false, will reduce the number of connections to 1.
		/// </summary>
		bool UseMultipleConnections { get; set; }

		/// <summary>
		/// Has only a getter.
		/// </summary>
		int BackupScanDelay { get; }

		/// <summary>
		/// Flags showing which .NET runtime versions are installed.
		/// </summary>
		bool IsNet2Installed { get; }

		bool IsNet3Installed { get; }

		bool IsNet35Installed { get; }
		bool IsNet4Installed { get; }

		/// <summary>
		/// This is a method call, not a property.
		/// </summary>
		Hashtable PackageSettings();

		/// <summary>
		/// Commits the sync time back to memory.
		/// </summary>
		void CommitSyncTime();

		/// <summary>
		/// Deletes all sync times.
		/// </summary>
		void DeleteLastSyncTime();

		/// <summary>
		/// Commits the download time back to memory.
		/// </summary>
		void CommitDownloadTime();

		/// <summary>
		/// Updates the windows registry to set application startup.
		/// </summary>
		void SetStartupValue();

		/// <summary>
		/// Updates the windows registry to flag that this application is no longer started.
		/// </summary>
		void SetShutdownValue();

		/// <summary>
		/// Sets the presync completion.
		/// </summary>
		void SetFinishedPreSync();

		/// <summary>
		/// Deletes the stored presync date.
		/// </summary>
		void DeletePreSyncTime();

		/// <summary>
		/// Sets the time of the last integrity.
		/// </summary>
		void SetFinishedIntegritySync();

		/// <summary>
		/// Increase the share multiplier for use in sync pauses.
		/// </summary>
		int IncreaseShareInterval();

		/// <summary>
		/// Reset the share multiplier for use in sync pauses.
		/// </summary>
		int ResetShareInterval();

		/// <summary>
		/// Increase the download multiplier for use in sync pauses.
		/// </summary>
		int IncreaseDownloadInterval();

		/// <summary>
		/// Reset the download multiplier for use in sync pauses.
		/// </summary>
		int ResetDownloadInterval();

		/// <summary>
		/// Increase the upload multiplier for use in sync pauses.
		/// </summary>
		int IncreaseUploadInterval();

		/// <summary>
		/// Reset the upload multiplier for use in sync pauses.
		/// </summary>
		int ResetUploadInterval();

		/// <summary>
		/// Increase the general sync multiplier for use in sync pauses.
		/// </summary>
		int IncreaseSyncInterval();

		/// <summary>
		/// Decrease the general sync multiplier for use in sync pauses.
		/// </summary>
		int DecreaseSyncInterval();

		/// <summary>
		/// Reset the sync multiplier for use in sync pauses.
		/// </summary>
		int ResetSyncInterval();

		/// <summary>
		/// Returns true if we were the last user to log in.
		/// </summary>
		/// <param name="username">Username to check.</param>
		bool UserKeyExists(string username);

		/// <summary>
		/// Locks exe 
		/// </summary>
		/// <param name="path">Path to the file we need to lock.</param>
		/// <param name="productName">Name we want the shortcut to have.</param>
		void CreateVistaShortcut(string path, string productName);

		/// <summary>
		/// Clears cached configuration values.
		/// </summary>
		void FlushCache();

		/// <summary>
		/// Identifies the machine and the servers this client uses.
		/// </summary>
		string ComputerIdentifier { get; }

		string TransferServerAddress { get; }

		int TransferServerPort { get; }

		string ServerAddress { get; }

		/// <summary>
		/// Can be null, which means no port has been set.
		/// </summary>
		int? ServerPort { get; }

		/// <summary>
		/// Proxy settings for the connection.
		/// </summary>
		ProxyType ProxyType { get; set; }

		string ProxyUsername { get; set; }

		string ProxyPassword { get; set; }

		string ProxyAddress { get; set; }

		int ProxyPort { get; set; }

		/// <summary>
		/// Index of the current dirty file folder.
		/// </summary>
		int DirtyFileScanLastIndex { get; set; }

		/// <summary>
		/// True if the dirty file setting exists.
		/// </summary>
		bool DirtyFileScanLastIndexExists { get; }

		/// <summary>
		/// Backup options that mirror the ones on IBackupSetProxy.
		/// </summary>
		bool ShowBackupOverlays { get; set; }

		DateTime? ScheduledBackupScanTime { get; set; }

		string[] BackupExcludedExtensions { get; set; }

		/// <summary>
		/// Has only a getter.
		/// </summary>
		bool VSSDisabled { get; }

		/// <summary>
		/// Limits on the number of clients and NAS devices.
		/// </summary>
		int ClientLimit { get; set; }

		int NasLimit { get; set; }

		/// <summary>
		/// Read-only delay values, with separate ones for idle and busy states.
		/// </summary>
		int IdleWait { get; }

		int IdleCheck { get; }

		int IdleRebuildDelay { get; }

		int BusyRebuildDelay { get; }

		int IdleBackupScanDelay { get; }

		int BusyBackupScanDelay { get; }

		int IdleHashDelay { get; }

		int BusyHashDelay { get; }

		/// <summary>
		/// Controls whether hashing is delayed when there is nothing to hash.
		/// </summary>
		bool DelayHashWhenEmpty { get; }

		int IdleCommsDelay { get; }

		int BusyCommsDelay { get; }

		int IdleTransferDelay { get; }

		int BusyTransferDelay { get; }

		int StartupScanDelay { get; }

		/// <summary>
		/// The delay values combined into one string.
		/// </summary>
		string DelayTimes { get; }

		/// <summary>
		/// Path to the running executable.
		/// </summary>
		string ExePath { get; }

		/// <summary>
		/// Default time between backup scans.
		/// </summary>
		long BackupScanPeriod { get; set; }

		/// <summary>
		/// Default time to start a backup scan.
		/// </summary>
		DateTime BackupScanStart { get; set; }

		/// <summary>
		/// Default time to end a backup scan.
		/// </summary>
		DateTime BackupScanEnd { get; set; }

		/// <summary>
		/// True if backup scans should respect set start/end times.
		/// </summary>
		bool BackupScanFiltering { get; set; }

		/// <summary>
		/// Null when no full scan has been recorded.
		/// </summary>
		DateTime? LastFullScan { get; set; }

		/// <summary>
		/// Default ways to resolve sync conflicts and data conflicts.
		/// </summary>
		ConflictResolutionType ResolveSyncConflict { get; set; }

		ConflictResolutionType ResolveDataConflict { get; set; }

		/// <summary>
		/// When this is on, transfers only run between the filter start and end times.
		/// </summary>
		bool TransferTimeFiltering { get; set; }

		DateTime TransferFilterStart { get; set; }

		DateTime TransferFilterEnd { get; set; }

		/// <summary>
		/// Size of the log buffer.
		/// </summary>
		int LogBuffersize { get; set; }

		bool ShowStatusPanes { get; set; }

		bool ShowHiddenOnManageBackups { get; set; }

		/// <summary>
		/// Has only a getter.
		/// </summary>
		int StackWorkerDelay { get; }

		/// <summary>
		/// These two methods add or remove the cloud storage entries for Office 2013.
		/// </summary>
		void CreateOffice2013CloudStorageEntries();

		void DeleteOffice2013CloudStorageEntries();

		/// <summary>
		/// Has only a getter.
		/// </summary>
		bool IgnoreServerExclusions { get; }

		/// <summary>
		/// Encryption settings; the key can only be read.
		/// </summary>
		bool EncryptNewFiles { get; set; }

		bool UseAESNI { get; set; }

		byte[] EncKey { get; }

		/// <summary>
		/// Billing details for the account.
		/// </summary>
		BillingDetailsWrapper BillingDetails { get; set; }

		/// <summary>
		/// Login behaviour settings.
		/// </summary>
		bool RememberMe { get; set; }

		bool ForceLogin { get; set; }

		bool ForceDisableAnalytics { get; }

		/// <summary>
		/// The type of client on this platform.
		/// </summary>
		ClientType ClientType { get; }

		/// <summary>
		/// A format string used to build the server configuration URL.
		/// </summary>
		string GardaliaServerConfigUrlFormat { get; }

		/// <summary>
		/// Information about the install and its paths.
		/// </summary>
		string NetVersion { get; }

		string LocalExclusionsPath { get; }

		string LDFolderName { get; }

		string DefaultBaseDomain { get; }

		string BrandingPath { get; }

		/// <summary>
		/// Branding data for a reseller.
		/// </summary>
		ThumbnailData ResellerBranding { get; set; }

		/// <summary>
		/// Read-only details about the machine, such as disk, host and memory.
		/// </summary>
		string HDD { get; }

		string HostName { get; }

		string OSVersion { get; }

		string Processor { get; }

		string Memory { get; }

		string IP { get; }

		/// <summary>
		/// Path to the priority file.
		/// </summary>
		string PriorityFilePath { get; }
	}
}
