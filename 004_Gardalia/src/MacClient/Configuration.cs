/*
 * Exposes per-user client settings on the Mac by reading and writing named values through
 * Gardalia.Mac.Facade under the current user name. Reads go through Get, which caches each key in
 * a shared dictionary, so values persist through Set and Del while that cache stays consistent.
 * Machine-level facts such as the server, proxy, host and last user come from
 * Gardalia.Mac.ResponseHandler instead, using a start, execute, completed sequence for each query.
 * The class also keeps in-memory state that is not persisted: staged sync and download timestamps,
 * and adaptive polling intervals that callers grow and shrink. Some setters raise PropertyChanging
 * and PropertyChanged around the write.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Gardalia.Common;

namespace MacClient
{
    public class Configuration: Gardalia.Interfaces.IConfiguration, INotifyPropertyChanging, INotifyPropertyChanged
	{
		#region Fields
		/// <summary>
		/// Interval bounds and steps, in the same units as the interval fields below. A sync
		/// interval moves in steps of 2000 between 2000 and 30000. The share, download and upload
		/// intervals move in steps of 30000, capped once they reach 300000.
		/// </summary>
		const int MIN_SYNC_INTERVAL = 2 * 1000;
		const int MIN_SLOW_INTERVAL = 30 * 1000;
		const int MAX_SYNC_INTERVAL = MIN_SLOW_INTERVAL;
		const int MAX_SLOW_INTERVAL = 5 * 60 * 1000;

		const int SYNC_INTERVAL_INCREASE = 2 * 1000;
		const int SLOW_INTERVAL_INCREASE = 30 * 1000;

		/// <summary>
		/// Names under which each setting is stored for the user. A few stored names differ from
		/// the property that uses them; for example, the startup flag is stored under "Integrity".
		/// Renaming a value here orphans any setting already saved under the old name.
		/// </summary>
		const string SERVER_VAL = "Server";
		const string PORT_VAL = "Port";
		const string LASTUSER_VAL = "LastUsedUserName";
		const string PASSWORD_VAL = "Password";
		const string DRIVE_VAL = "Drive";
		const string CACHELOCATION_VAL = "CacheLocation";
		const string CACHENAME_VAL = "CacheName";
		const string LASTNAME_VAL = "LastName";
		const string FIRSTNAME_VAL = "FirstName";
		const string CLIENTIDENT_VAL = "ClientIdent";
		const string LASTSYNC_VAL = "LastSync";
		const string LASTSYNCSHARES_VAL = "LastSyncShares";
		const string LASTDOWNLOAD_VAL = "LastDownload";
		const string STARTUP_VAL = "Integrity";
		const string PRESYNCTIME_VAL = "PreSyncTime";
		const string FSTHREADS_VAL = "FSThreads";
		const string DISABLETRANSFER_VAL = "DisableTransfer";
		const string AUTORESOLVE_VAL = "AutoResolve";
		const string AUTODOWNLOAD_VAL = "AutoDownload";
		const string ONLINEPREF_VAL = "OnlinePref";
		const string PRIORITY_VAL = "Priority";
		const string INTEGRITYTIME_VAL = "IntegrityTime";
		const string ONLINEEXT_VAL = "OnlineExcludedExts";
		const string LOCALEXT_VAL = "LocalExcludedExts";
		const string STOREOPTION_VAL = "StoreOption";
		const string ONLINELOWER_VAL = "OnlineLowerLimit";
		const string ONLINEUPPER_VAL = "OnlineUpperLimit";
		const string LOCALLOWER_VAL = "LocalLowerLimit";
		const string LOCALUPPER_VAL = "LocalUpperLimit";
		const string SHOWHASHING_VAL = "ShowHashing";
		const string UPLOADBANDWIDTH_VAL = "UploadBandwidth";
		const string DOWNLOADBANDWIDTH_VAL = "DownloadBandwidth";
		const string CONNECTIONSPEEDUP_VAL = "ConnectionSpeedUp";
		const string CONNECTIONSPEEDDOWN_VAL = "ConnectionSpeedDown";
		const string BASEDOMAIN_VAL = "BaseDomain";
		const string PROXYSERVER_VAL = "ProxyServer";
		const string PROXYPORT_VAL = "ProxyPort";
		const string PROXYTYPE_VAL = "ProxyType";
		const string PROXYUSERNAME_VAL = "ProxyUsername";
		const string PROXYPASSWORD_VAL = "ProxyPassword";
		const string FIRSTRUN_VAL = "FirstRun";
		const string DEVELOPMENT_VAL = "Development";
		const string CLEARUPLOAD_VAL = "ClearUpload";
		const string MULTITHREADED_VAL = "UseMultipleConnections";
		const string CONNECTION_VAL = "ConnectionNumber";
		const string SCANDELAY_VAL = "ScanDelay";
		const string P2PTRANSFERS_VAL = "EnableLanTransfer";
		const string ENCRYPTTRANSFERS_VAL = "EncryptTransfers";
		const string ENABLELDRIVE_VAL = "EnableLDrive";
		const string ENABLEBACKUP_VAL = "EnableBackup";
		const string ALLOWLDRIVE_VAL = "AllowLDrive";
		const string ALLOWBACKUP_VAL = "AllowBackup";
		const string ALLOWSHARING_VAL = "AllowSharing";
		const string SUPPORT_VAL = "SupportEmail";
		const string BRANDID_VAL = "BrandID";
		public const string DIRTY_SCAN_LAST_INDEX = "RebuildChangeScanLastIndex";
		const string BACKUP_SHOW_OVERLAYS = "ShowBackupOverlays";
		const string BACKUP_SCHEDULED_TIME = "RealTimeScanningDailyScan";
		const string BACKUP_EXCLUDED_EXTENSIONS = "BackupExcludedExts";
		const string VSS_ENABLED_VAL = "VSSEnabled";
		const string ACCOUNTID_VAL = "AccountId";
		const string ACCOUNTTYPE_VAL = "AccountType";
		const string BACKUPPOSITIONINTERVAL_VAL = "BackupPositionInterval";
		const string IDLEWAIT_VAL = "IdleWaitTime";
		const string IDLECHECK_VAL = "IdleCheckTime";
		const string IDLEREBUILD_VAL = "IdleRebuildDelay";
		const string BUSYREBUILD_VAL = "BusyRebuildDelay";
		const string IDLEBACKUP_VAL = "IdleBackupScanDelay";
		const string BUSYBACKUP_VAL = "BusyBackupScanDelay";
		const string IDLEHASH_VAL = "IdleHashDelay";
		const string BUSYHASH_VAL = "BusyHashDelay";
		const string IDLECOMMS_VAL = "IdleCommsDelay";
		const string BUSYCOMMS_VAL = "BusyCommsDelay";
		const string DELAYHASH_VAL = "DelayHashWhenQueueEmpty";
		const string STARTUPSCANDELAY_VAL = "StartupScanDelay";
		const string IDLETRANSFER_VAL = "IdleTransferDelay";
		const string BUSYTRANSFER_VAL = "BusyTransferDelay";
		const string WATCHERS_VAL = "RealTimeScanningEnabled";
		const string TRANSFERIP_VAL = "TransferServerIP";
		const string TRANSFERPORT_VAL = "TransferServerPort";
		const string LINKEDACCOUNTS_VAL = "LinkedAccounts";
		const string SHOULDMOUNT_VAL = "ShouldMountDrive";
		const string SHOWTEAMFOLDERS_VAL = "ShowTeamFolders";
		const string EXEPATH_VAL = "ExePath";
		const string BACKUPSCANPERIOD_VAL = "BackupScanPeriod";
		const string BACKUPSCANSTART_VAL = "BackupScanStart";
		const string BACKUPSCANEND_VAL = "BackupScanEnd";
		const string BACKUPSCANFILTER_VAL = "BackupScanFilteringEnabled";
		const string LASTFULLSCAN_VAL = "LastFullScan";
		const string RESOLVESYNCCONFLICTS_VAL = "ResolveSyncConflicts";
		const string RESOLVEDATACONFLICTS_VAL = "ResolveDataConflicts";
		const string TRANSFERTIMEFILTER_VAL = "TransferTimeFilter";
		const string TRANSFERFILTERSTART_VAL = "TransferFilterStart";
		const string TRANSFERFILTEREND_VAL = "TransferFilterEnd";
		const string LOGBUFFERSIZE_VAL = "LogBuffersize";
		const string STACKWORKERDELAY_VAL = "StackWorkerDelay";
		const string IGNORESERVEREXCL_VAL = "IgnoreServerExclusions";
		const string THROTTLEBYTESUP_VAL = "ThrottleBytesUp";
		const string THROTTLEBYTESDOWN_VAL = "ThrottleBytesDown";
		const string ENCRYPTNEWFILES_VAL = "Encrypt";

		const string BILLINGDETAILS_VAL = "BDWrapper";
		
		const string EK_VAL = "State";
		#endregion



		protected string _username;

		/// <summary>
		/// Base64 of an empty byte array. It is the default for byte-array settings, so a missing
		/// value decodes back to a zero-length array rather than failing.
		/// </summary>
		private static string ZeroByteBase64String = Convert.ToBase64String(new byte[] { });

		/// <summary>
		/// Read-through cache of setting values keyed by setting name only, not by user. Every
		/// access locks on it. Its entries are cleared by Del, DelCache, InvalidateSettingCache and
		/// FlushCache.
		/// </summary>
		Dictionary<string, object> Cache = new Dictionary<string, object>();
		/// <summary>
		/// Timestamps staged during a sync or download. They are written to storage only by
		/// CommitSyncTime and CommitDownloadTime, which do nothing while these are empty.
		/// </summary>
		byte[] _syncstart = new byte[0];
		byte[] _downloadstart = new byte[0];
		/// <summary>
		/// Current polling intervals. They start at 30000 and change only through the Increase,
		/// Decrease and Reset methods; they are never persisted.
		/// </summary>
		int _syncinterval = 30 * 1000;
		int _shareinterval = 30 * 1000;
		int _downloadinterval = 30 * 1000;
		int _uploadinterval = 30 * 1000;

		private string _net2installed;
		private string _net3installed;
		private string _net35installed;
		private string _net4installed;

		private byte[] _enckey;

		public Configuration(string username)
		{
			_username = username;
		}

		/// <summary>
		/// Binds to the host's last used user name. An empty name throws, but a null name does not,
		/// because null is not equal to string.Empty.
		/// </summary>
		public Configuration() : this(LastUsedUserName)
		{

			if (_username == string.Empty)
			{
				throw new Gardalia.Exceptions.ConfigurationException("Cannot find last used user");
			}
		}

		~Configuration()
		{
			_username = null;
		}

		public static string StaticExePath
		{
			get {
				Gardalia.Mac.Logging.LogDetail("Configuration.StaticExePath is not implemented!");
				return string.Empty;
				}
		}


		public static bool StaticUserKeyExists(string key)
		{
			Gardalia.Mac.Logging.LogDetail("Configuration.StaticUserKeyExists is not implemented!");
			return !String.IsNullOrEmpty(LastUsedUserName);
		}

		/// <summary>
		/// Each access is a round trip to the host. The ResponseStart, execute and
		/// ResponseExecuteCompleted calls must be made in that order for each request.
		/// </summary>
		public static string LastUsedUserName
		{
			get {
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetLastUsedUserNameResponse, 0);
	            string s  = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				return s;
				}
			set {
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eSetLastUsedUserNameResponse, 0);
				Gardalia.Mac.ResponseHandler.ResponseSetArgument("username", value);
	            Gardalia.Mac.ResponseHandler.ResponseExecute();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				}
		}

		public static string StaticTransferServerAddress
		{
			get {
				Gardalia.Mac.Logging.LogDetail("Configuration.StaticTransferServerAddress is not implemented!");
				return String.Empty;
			}
		}

		public static int StaticTransferServerPort
		{
			get {
				Gardalia.Mac.Logging.LogDetail("Configuration.StaticTransferServerAddress is not implemented!");
				return 0;
				}
		}

		public static string StaticServerAddress
		{
			get {
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetServerAddress, 0);
	            string value = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				return value;
			}
		}


		/// <summary>
		/// Returns null both when the host reports no port and when the reply is not a valid
		/// integer; for example, "443" gives 443 and "abc" gives null.
		/// </summary>
		public static int? StaticServerPort
		{
			get {
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetServerPort, 0);
	            var s  = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				int i;
				if (String.IsNullOrEmpty(s))
				{
					return null;
				}
				else
				{
					return Int32.TryParse(s, out i) ? (int?)i : null;
				}
				}
		}

		/// <summary>
		/// The getters below query the host. The setters only log, so assigning a proxy value
		/// through this class never changes what is read back.
		/// </summary>
		public static string StaticProxyAddress
		{
			get
			{
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetProxyAddress, 0);
				var value = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				return value;
			}
			set
			{
				Gardalia.Mac.Logging.LogNormal("StaticProxyAddress set not used on Mac");
			}
		}

		public static string StaticProxyUsername
		{
			get
			{
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetProxyUsername, 0);
				var value = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				return value;
			}
			set
			{
				Gardalia.Mac.Logging.LogNormal("StaticProxyUsername set not used on Mac");
			}
		}

		public static string StaticProxyPassword
		{
			get
			{
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetProxyPassword, 0);
				var value = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				return value;
			}
			set
			{
				Gardalia.Mac.Logging.LogNormal("StaticProxyPassword set not used on Mac");
			}
		}

		public static int StaticProxyPort
		{
			get
			{
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetProxyPort, 0);
				var value = Gardalia.Mac.ResponseHandler.ResponseExecuteInt();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				return value;
			}
			set
			{
				Gardalia.Mac.Logging.LogNormal("StaticProxyPort set not used on Mac");
			}
		}

		/// <summary>
		/// The host replies with an integer, which is cast straight to ProxyType without a range
		/// check.
		/// </summary>
		public static ProxyType StaticProxyType
		{
			get
			{
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetProxyType, 0);
				var value = (ProxyType) Gardalia.Mac.ResponseHandler.ResponseExecuteInt();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				return value;
			}
			set
			{
				Gardalia.Mac.Logging.LogNormal("StaticProxyType set not used on Mac");
			}
		}

		#region IConfiguration implementation
		public static string SystemDriveName
		{
			get { Gardalia.Mac.Logging.LogDetail("Configuration.SystemDriveName is not implemented!"); return string.Empty; }
		}

		public bool IsNet2Installed
		{
			get { return false; }
		}

		public bool IsNet3Installed
		{
			get { return true; }
		}

		public bool IsNet35Installed
		{
			get { return false; }
		}

		public bool IsNet4Installed
		{
			get { return false; }
		}

		public bool UserKeyExists(string username)
		{
			return StaticUserKeyExists(username);
		}

		public string ServerAddress
		{
			get {
				return StaticServerAddress;
			}
		}
			
		public int? ServerPort
		{
			get {
				return StaticServerPort;
			}
		}

		/// <summary>
		/// These instance members forward to the static host-backed properties. A set through them
		/// therefore has no stored effect.
		/// </summary>
		public ProxyType ProxyType
		{
			get
			{
				return StaticProxyType;
			}
			set
			{
				StaticProxyType = value;
			}
		}

		public string ProxyUsername
		{
			get
			{
				return StaticProxyUsername;
			}
			set
			{
				StaticProxyUsername = value;
			}
		}

		public string ProxyPassword
		{
			get
			{
				return StaticProxyPassword;
			}
			set
			{
				StaticProxyPassword = value;
			}
		}

		public string ProxyAddress
		{
			get
			{
				return StaticProxyAddress;
			}
			set
			{
				StaticProxyAddress = value;
			}
		}

		public int ProxyPort
		{
			get
			{
				return StaticProxyPort;
			}
			set
			{
				StaticProxyPort = value;
			}
		}

		public string DriveLetter
		{
			get { return "";  }
			set {
			}
		}

		/// <summary>
		/// True when either the briefcase or team folders are on. EnableBriefcase already folds in
		/// AllowBriefcase.
		/// </summary>
		public bool HasLDrive
		{
			get { return EnableBriefcase || ShowTeamFolders; }
		}
			
		public string ComputerIdentifier
		{
			get {
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetComputerIdentifier, 0);
	            string s  = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				return s;
				}
		}

		public string HostName
		{
			get {
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetHostName, 0);
	            string s  = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				return s;
				}
		}

		public string OSVersion
		{
			get {
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetOSVersion, 0);
	            string s  = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				return s;
				}
		}

		public string HDD
		{
			get {
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetHDD, 0);
	            string s  = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				return s;
				}
		}

		public string Processor
		{
			get {
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetProcessor, 0);
	            string s  = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				return s;
				}
		}

		public string Memory
		{
			get {
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetMemory, 0);
	            string s  = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				return s;
				}
		}

		public string IP
		{
			get {
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetIP, 0);
	            string s  = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				return s;
				}
		}

		public string ExePath
		{
			get { return StaticExePath; }
		}

		/// <summary>
		/// Stored as Base64 of the packed wrapper. A missing value, or bytes the wrapper
		/// constructor rejects with any exception, both yield null. Setting null leaves the stored
		/// value unchanged.
		/// </summary>
		public Gardalia.Objects.BillingDetailsWrapper BillingDetails
		{
			get
			{
				var v = Convert.FromBase64String(Get(BILLINGDETAILS_VAL, ZeroByteBase64String));
				if (v.Length == 0)
				{
					return null;
				}
				try
				{
					return new Gardalia.Objects.BillingDetailsWrapper(v);
				}
				catch
				{
				}
				return null;
			}
			set
			{
				if (value != null)
				{
					var v = value.Pack();
					Set(BILLINGDETAILS_VAL, Convert.ToBase64String(v));
				}
			}
		}
			
		/// <summary>
		/// Resolves the key in three steps: first the in-memory field, then the Base64 value stored
		/// under "State", and otherwise a freshly generated key. A newly generated key is saved
		/// before it is cached, so later instances for the same user read the same bytes.
		/// </summary>
		public byte[] EncKey
		{
			get {
				lock (this)
				{
					if (_enckey != null)
					{
						return _enckey;
					}
				}

				var key = Convert.FromBase64String(Get(EK_VAL, string.Empty));
				if (key.Length > 0)
				{
					lock (this)
					{
						_enckey = key;
					}
					return _enckey;
				}
				key = GenerateNewKey();
				Set(EK_VAL, Convert.ToBase64String(key));
				lock (this)
				{
					_enckey = key;
				}
				return _enckey;
			}
		}

		/// <summary>
		/// Produces 32 bytes from the platform's cryptographic random number generator.
		/// </summary>
		static byte[] GenerateNewKey()
		{
			return System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
		}

		public bool EncryptNewFiles
		{
			get {
				return Get(ENCRYPTNEWFILES_VAL, 0) == 1;
			}
			set {
				Set(ENCRYPTNEWFILES_VAL, value ? 1 : 0);
			}
		}

		public bool IgnoreServerExclusions
		{
			get { return Get(IGNORESERVEREXCL_VAL, 0) == 1;  }
		}

		public bool ShowTeamFolders
		{
			get {
				return Get(SHOWTEAMFOLDERS_VAL, 0) == 1;
			}
			set {
				Set(SHOWTEAMFOLDERS_VAL, value ? 1 : 0);
			}
		}

		public virtual bool EncryptTransfers
		{
			get {
				return Get(ENCRYPTTRANSFERS_VAL, false);
			}
			set {
				Set(ENCRYPTTRANSFERS_VAL, value); 
			}
		}

		public virtual int BrandID
		{
			get { return Get(BRANDID_VAL, 2); }
			set { Set(BRANDID_VAL, value); }
		}

		public virtual string BaseDomain
		{
			get {
				return Get(BASEDOMAIN_VAL, "storage.example"); 
				}
			set { Set(BASEDOMAIN_VAL, value); 
				}
		}

		public virtual string SupportEmail
		{
			get
			{
				return Get(SUPPORT_VAL, "support@storage.example");
			}
			set
			{
				Set(SUPPORT_VAL, value);
			}
		}

		/// <summary>
		/// Booleans in this class are stored in one of two forms. Some are stored as int 1 or 0 and
		/// compared to 1, so any other stored number reads as false. Others are stored directly as
		/// bool. The form must stay the same per key, or Get resets the value to its default on a
		/// type mismatch.
		/// </summary>
		public bool AllowBriefcase
		{
			get
			{
				return Get(ALLOWLDRIVE_VAL, 1) == 1;
			}
			set
			{
				OnPropertyChanging("AllowBriefcase"); 
				Set(ALLOWLDRIVE_VAL, value ? 1 : 0); 
				OnPropertyChanged("AllowBriefcase"); 
			}
		}

		/// <summary>
		/// Change notifications here use the storage key as the property name. Listeners must
		/// therefore match "AllowBackup" and "EnableBackup" as written.
		/// </summary>
		public bool AllowBackup { get { return Get(ALLOWBACKUP_VAL, true); } set { OnPropertyChanging(ALLOWBACKUP_VAL); Set(ALLOWBACKUP_VAL, value); OnPropertyChanged(ALLOWBACKUP_VAL); } }

		public virtual bool AllowSharing
		{
			get {
				return Get(ALLOWSHARING_VAL, 1) == 1; 
				}
			set {
				Set(ALLOWSHARING_VAL, value ? 1 : 0); 
				}
		}

		/// <summary>
		/// Reads as false whenever AllowBackup is false, whatever the stored flag says. The setter
		/// writes the flag only.
		/// </summary>
		public bool EnableBackup
		{
			get {
				return AllowBackup && Get(ENABLEBACKUP_VAL, 1) == 1;
			}
			set
			{
				OnPropertyChanging(ENABLEBACKUP_VAL); 
				Set(ENABLEBACKUP_VAL, value ? 1 : 0); 
				OnPropertyChanged(ENABLEBACKUP_VAL); 
			}
		}




		/// <summary>
		/// Stored as an int and narrowed through short before the enum cast. The default is 2.
		/// </summary>
		public AccountType AccountType { get { return (AccountType)(short)Get(ACCOUNTTYPE_VAL, 2); } set { Set<int>(ACCOUNTTYPE_VAL, (short)value); } }

		public int AccountId { get { return Get(ACCOUNTID_VAL, 0); } set { Set(ACCOUNTID_VAL, value); } }

		public bool EnableBriefcase
		{
			get {
				return AllowBriefcase && Get(ENABLELDRIVE_VAL, 1) == 1;
			}
			set
			{
				OnPropertyChanging("EnableBriefcase"); 
				Set(ENABLELDRIVE_VAL, value ? 1 : 0); 
				OnPropertyChanged("EnableBriefcase"); 
			}
		}

		public virtual bool EnableP2P
		{
			get {
				return Get(P2PTRANSFERS_VAL, 0) == 1;
			}
			set
			{
				Set(P2PTRANSFERS_VAL, value ? 1 : 0); 
			}
		}

		/// <summary>
		/// Requires a cache folder, a client identifier and a decoded password that are all
		/// non-empty. Reading Password decodes the stored Base64 each time.
		/// </summary>
		public bool IsValid
		{
			get {
				return CacheFolder != string.Empty && ClientIdent != string.Empty && !string.IsNullOrEmpty(Password);
			}
		}

		/// <summary>
		/// Reflects only the in-memory interval adjusted by the methods near the end of the class.
		/// </summary>
		public int SyncInterval
		{
			get { return _syncinterval; }
		}

		public int BackupPositionInterval
		{
			get { return Get(BACKUPPOSITIONINTERVAL_VAL, 10 * 60 * 1000); }
		}

		/// <summary>
		/// These staging buffers are replaced by SetFinishedPreSync and read by the Commit methods.
		/// </summary>
		public byte[] SyncStart
		{
			get { return _syncstart; }
			set { _syncstart = value; }
		}

		public byte[] DownloadStart
		{
			get { return _downloadstart; }
			set { _downloadstart = value; }
		}

		/// <summary>
		/// Stored as Base64 of the UTF-8 bytes. A missing value decodes to an empty string. Setting
		/// null throws in GetBytes before anything is stored.
		/// </summary>
		public string Password
		{
			get {
				return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Get(PASSWORD_VAL, string.Empty))); 
				}
			set { Set(PASSWORD_VAL, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value))); 
				}
		}

		public string Username
		{
			get { return _username; }
		}

		public virtual int FSThreads
		{
			get { return Get(FSTHREADS_VAL, 0); }
			set { Set(FSTHREADS_VAL, value); }
		}

		public virtual string CacheFolder
		{
			get {
				
				var cache = Get(CACHELOCATION_VAL, SystemDriveName);
				return cache; 
			}
			set {
				Set(CACHELOCATION_VAL, value); 
				}
		}

		public virtual bool IsDevelopment
		{
			get {
				return Get(DEVELOPMENT_VAL, 0) == 1;
				}
			set { 
				Set(DEVELOPMENT_VAL, value ? 1 : 0);
				}
		}

		public string CacheName
		{
			get { return Get(CACHENAME_VAL, string.Empty); }
			set { Set(CACHENAME_VAL, value); }
		}

		public string ClientIdent
		{
			get { return Get(CLIENTIDENT_VAL, string.Empty); }
			set { Set(CLIENTIDENT_VAL, value); }
		}

		public virtual string Priority
		{
			get { return Get(PRIORITY_VAL, string.Empty); }
			set { Set(PRIORITY_VAL, value); }
		}

		public string FirstName
		{
			get { return Get(FIRSTNAME_VAL, string.Empty); }
			set { Set(FIRSTNAME_VAL, value); }
		}

		public string LastName
		{
			get { return Get(LASTNAME_VAL, string.Empty); }
			set { Set(LASTNAME_VAL, value); }
		}

		/// <summary>
		/// Byte-array timestamps are stored as Base64. The getter returns a newly decoded array on
		/// every read.
		/// </summary>
		public byte[] LastDownSync
		{
			get { return Convert.FromBase64String(Get(LASTSYNC_VAL, ZeroByteBase64String)); }
			set {
				Set(LASTSYNC_VAL, Convert.ToBase64String(value)); 
				}
		}

		public byte[] LastDownSyncShares
		{
			get { return Convert.FromBase64String(Get(LASTSYNCSHARES_VAL, ZeroByteBase64String)); }
			set {
				Set(LASTSYNCSHARES_VAL, Convert.ToBase64String(value)); 
				}
		}

		public byte[] LastDownload
		{
			get { return Convert.FromBase64String(Get(LASTDOWNLOAD_VAL, ZeroByteBase64String)); }
		}

		/// <summary>
		/// True when the startup flag is 0 or absent. SetStartupValue writes 1 and SetShutdownValue
		/// deletes it, so a run that never reached SetShutdownValue reads as false on the next
		/// start.
		/// </summary>
		public virtual bool DidShutdownCorrectly
		{
			get {
				return Get(STARTUP_VAL, 0) == 0; 
				}
		}

		/// <summary>
		/// An explicit byte value other than -1 is returned as stored. Otherwise the value is
		/// derived from the connection speed and the percentage. For example, 64 kilobits gives
		/// 64/8=8, then 8*1024=8192; at 50 percent that gives 4096. A percentage of 0 or less, or
		/// 100 or more, returns 0. Integer division truncates, so 60 gives 7*1024=7168.
		/// </summary>
		public virtual long ThrottleBytesUp
		{
			get {
				var raw = Get(THROTTLEBYTESUP_VAL, -1L);
				if (raw == -1L)
				{
					var kbps = Get(CONNECTIONSPEEDUP_VAL, 64L);

					if (kbps == 0)
					{
						return 0;
					}

					kbps /= 8L; // kilobits to kilobytes
					kbps *= 1024L; // kilobytes to bytes

					var UploadPercent = Get(UPLOADBANDWIDTH_VAL, 100);
					if (UploadPercent <= 0 || UploadPercent >= 100)
					{
						return 0;
					}

					return (kbps * UploadPercent) / 100;
				}
				return raw;
			}
			set { Set(THROTTLEBYTESUP_VAL, value); }
		}

		/// <summary>
		/// Same derivation as ThrottleBytesUp with a 512 default. For example, 512/8=64, then
		/// 64*1024=65536; at 25 percent that gives 16384.
		/// </summary>
		public virtual long ThrottleBytesDown
		{
			get {
				var raw = Get(THROTTLEBYTESDOWN_VAL, -1L);

				if (raw == -1L)
				{
					var kbps = Get(CONNECTIONSPEEDDOWN_VAL, 512L);
					if (kbps == 0)
					{
						return 0;
					}

					kbps /= 8L; // kilobits to kilobytes
					kbps *= 1024L; // kilobytes to bytes

					var DownloadPercent = Get(DOWNLOADBANDWIDTH_VAL, 100);
					if (DownloadPercent <= 0 || DownloadPercent >= 100)
					{
						return 0;
					}
				
					return (kbps * DownloadPercent) / 100;
				}
				return raw;
			}
			set { Set(THROTTLEBYTESDOWN_VAL, value); }
		}

		public virtual bool AutoResolve
		{
			get { return Get(AUTORESOLVE_VAL, false); }
			set { Set(AUTORESOLVE_VAL, value); }
		}


		/// <summary>
		/// Stored as int and cast to the enum without validation. The defaults are 1 for sync
		/// conflicts and 3 for data conflicts.
		/// </summary>
		public virtual ConflictResolutionType ResolveSyncConflict
		{
			get { return (ConflictResolutionType)Get(RESOLVESYNCCONFLICTS_VAL, 1); }
			set { Set(RESOLVESYNCCONFLICTS_VAL, (int)value); }
		}

		public virtual ConflictResolutionType ResolveDataConflict
		{
			get { return (ConflictResolutionType)Get(RESOLVEDATACONFLICTS_VAL, 3); }
			set { Set(RESOLVEDATACONFLICTS_VAL, (int)value); }
		}

		public virtual bool DisableTransfer
		{
			get { return Get(DISABLETRANSFER_VAL, false); }
			set { Set(DISABLETRANSFER_VAL, value); }
		}

		public  virtual bool AutoDownload
		{
			get { return Get(AUTODOWNLOAD_VAL, false); }
			set { Set(AUTODOWNLOAD_VAL, value); }
		}

		/// <summary>
		/// Write-once: the setter stores only while no pre-sync time exists and otherwise logs an
		/// error. DeletePreSyncTime must run before a new value can be recorded.
		/// </summary>
		public byte[] PreSyncTime
		{
			get { return Convert.FromBase64String(Get(PRESYNCTIME_VAL, ZeroByteBase64String)); }
			set {
				if (PreSyncTime.Length == 0)
				{
					Set(PRESYNCTIME_VAL, Convert.ToBase64String(value));
				}
				else
				{
					Gardalia.Mac.Logging.LogError("Setting PreSyncTime not allowed");
				}
			}
		}

		/// <summary>
		/// Stored as a short. Writing it as an int would fail the type check in Get and reset it to
		/// the default of 3.
		/// </summary>
		public virtual FileOpenOptions OpenOnlineFilePreference
		{
			get { return (FileOpenOptions)Get(ONLINEPREF_VAL, (short)3); }
			set { Set(ONLINEPREF_VAL, (short)value); }
		}
			
		public byte[] IntegritySyncTime
		{
			get { return Convert.FromBase64String(Get(INTEGRITYTIME_VAL, ZeroByteBase64String)); }
			set {
				Set(INTEGRITYTIME_VAL, Convert.ToBase64String(value)); 
				}
		}

		public virtual string[] OnlineExcludedExts
		{
			get { return GetArrayOf<string>(ONLINEEXT_VAL, new object[] { }); }
			set { Set(ONLINEEXT_VAL, value); }
		}

		public virtual string[] LocalExcludedExts
		{
			get { return GetArrayOf<string>(LOCALEXT_VAL, new object[] { }); }
			set { Set(LOCALEXT_VAL, value); }
		}

		public virtual bool StoreLocally
		{
			get { return Get(STOREOPTION_VAL, 1) == 1; }
			set { Set(STOREOPTION_VAL, value ? 1 : 0); }
		}

		/// <summary>
		/// The getter multiplies the stored value by 1024, but the setter stores its argument
		/// unchanged. Writing 5 therefore reads back as 5120.
		/// </summary>
		public virtual long OnlineLowerLimit
		{
			get { return Get(ONLINELOWER_VAL, (long)0) * 1024; }
			set { Set(ONLINELOWER_VAL, value); }
		}

		public virtual long OnlineUpperLimit
		{
			get { return Get(ONLINEUPPER_VAL, (long)0) * 1024; }
			set { Set(ONLINEUPPER_VAL, value); }
		}

		public virtual long LocalLowerLimit
		{
			get { return Get(LOCALLOWER_VAL, (long)0) * 1024; }
			set { Set(LOCALLOWER_VAL, value); }
		}

		public virtual long LocalUpperLimit
		{
			get { return Get(LOCALUPPER_VAL, (long)0) * 1024; }
			set { Set(LOCALUPPER_VAL, value); }
		}

		public bool ShowHashing
		{
			get { return Get(SHOWHASHING_VAL, false); }
			set { Set(SHOWHASHING_VAL, value); }
		}

		public bool FirstRun
		{
			get { return Get(FIRSTRUN_VAL, false); }
			set { Set(FIRSTRUN_VAL, value); }
		}

		public bool ClearUpload
		{
			get { return Get(CLEARUPLOAD_VAL, false); }
			set { Set(CLEARUPLOAD_VAL, value); }

		}

		public virtual int DownloadConnections
		{
			get { return Get(CONNECTION_VAL, 1); }
			set { Set(CONNECTION_VAL, value); }
		}

		public virtual int UploadConnections
		{
			get { return Get(CONNECTION_VAL, 1); }
			set { Set(CONNECTION_VAL, value); }
		}

		public virtual bool UseMultipleConnections
		{
			get { return Get(MULTITHREADED_VAL, true); }
			set { Set(MULTITHREADED_VAL, value); }
		}

		public virtual int BackupScanDelay
		{
			get { return Get(SCANDELAY_VAL, 100); }
		}

		public int DirtyFileScanLastIndex
		{
			get { return Get(DIRTY_SCAN_LAST_INDEX, 0); }
			set { Set(DIRTY_SCAN_LAST_INDEX, value); }
		}

		public virtual bool ShowBackupOverlays
		{
			get { return Get(BACKUP_SHOW_OVERLAYS, true); }
			set { Set(BACKUP_SHOW_OVERLAYS, value); }
		} 

		/// <summary>
		/// -1 ticks marks no schedule. Setting null deletes the key, so the next read falls back to
		/// -1 and returns null.
		/// </summary>
		public virtual DateTime? ScheduledBackupScanTime
		{
			get { var v = Get(BACKUP_SCHEDULED_TIME, -1L); return v == -1L ? (DateTime?)null :  new DateTime(v); }
			set
			{
				if (value.HasValue)
				{
					Set(BACKUP_SCHEDULED_TIME, value.Value.Ticks);
				}
				else
				{
					Del(BACKUP_SCHEDULED_TIME);
				}
			}
		} 

		/// <summary>
		/// Defaults to three extensions when nothing is stored. Like the other array settings, the
		/// result is copied into a new string array on every read.
		/// </summary>
		public virtual string[] BackupExcludedExtensions
		{
			get { return GetArrayOf<string>(BACKUP_EXCLUDED_EXTENSIONS, new object[] { "log", "dmg", "iso" }); }
			set { Set(BACKUP_EXCLUDED_EXTENSIONS, value); }
		}

		/// <summary>
		/// Snapshots the current settings into a Hashtable. Any timestamp shorter than 8 bytes is
		/// replaced with 8 zero bytes. Bandwidth percentages are widened to long, and the size
		/// limits are already multiplied by 1024.
		/// </summary>
		public Hashtable PackageSettings()
		{
			return new Hashtable
			{
				{ "DriveLetter", DriveLetter },
				{ "CacheFolder", CacheFolder },
				{ CACHENAME_VAL, CacheName },
				{ PRIORITY_VAL, Priority },
				{ "LastDownSync", LastDownSync.Length < 8 ? new byte[8] : LastDownSync },
				{ "LastDownSyncShares", LastDownSyncShares.Length < 8 ? new byte[8] : LastDownSyncShares },
				{ LASTDOWNLOAD_VAL, LastDownload.Length < 8 ? new byte[8] : LastDownload },
				{ CONNECTIONSPEEDUP_VAL, Get(CONNECTIONSPEEDUP_VAL, 64L) },
				{ UPLOADBANDWIDTH_VAL, (long)Get(UPLOADBANDWIDTH_VAL, 100) },
				{ CONNECTIONSPEEDDOWN_VAL, Get(CONNECTIONSPEEDDOWN_VAL, 512L) },
				{ DOWNLOADBANDWIDTH_VAL, (long)Get(DOWNLOADBANDWIDTH_VAL, 100) },
				{ "OpenOnlineFilePreference", OpenOnlineFilePreference },
				{ ONLINEEXT_VAL, OnlineExcludedExts },
				{ LOCALEXT_VAL, LocalExcludedExts },
				{ "StoreLocally", StoreLocally },
				{ ONLINELOWER_VAL, OnlineLowerLimit },
				{ ONLINEUPPER_VAL, OnlineUpperLimit },
				{ LOCALLOWER_VAL, LocalLowerLimit },
				{ LOCALUPPER_VAL, LocalUpperLimit },
				{ CLEARUPLOAD_VAL, ClearUpload },
				{ MULTITHREADED_VAL, UseMultipleConnections }
			};
		}

		public bool DirtyFileScanLastIndexExists
		{
			get {
				return true;
				}
		}
		public bool ShouldMount
		{
			get { return Get(SHOULDMOUNT_VAL, true); }
			set { Set(SHOULDMOUNT_VAL, value); }
		}


		public virtual string[] LinkedAccounts
		{
			get { return GetArrayOf<string>(LINKEDACCOUNTS_VAL, new object[] { }); }
			set { Set(LINKEDACCOUNTS_VAL, value); }
		}

		public virtual bool FolderWatchersEnabled
		{
			get { return Get(WATCHERS_VAL, false); }
			set { Set(WATCHERS_VAL, value); }
		}

		public long BackupScanPeriod
		{
			get { return Get(BACKUPSCANPERIOD_VAL, 60*60*1000L);
			} // 3600000L
			set { OnPropertyChanging(BACKUPSCANPERIOD_VAL); Set(BACKUPSCANPERIOD_VAL, value); OnPropertyChanged(BACKUPSCANPERIOD_VAL); }
		}


		/// <summary>
		/// Zero ticks means the value is unset. A DateTime whose ticks are 0 is therefore read back
		/// as null.
		/// </summary>
		public DateTime? LastFullScan
		{
			get {
				var result = default(DateTime?);
				var ticks = Get(LASTFULLSCAN_VAL, 0L);

				if (ticks != 0L)
				{
					result = new DateTime(ticks);
				}
				return result;
				}
			set { Set(LASTFULLSCAN_VAL, value.HasValue ? value.Value.Ticks : 0); }
		}


		public bool BackupScanFiltering
		{
			get { return Get(BACKUPSCANFILTER_VAL, false); }
			set { OnPropertyChanging("BackupScanFiltering"); Set(BACKUPSCANFILTER_VAL, value); OnPropertyChanged("BackupScanFiltering"); }
		}

		public DateTime BackupScanStart
		{
			get
			{
				const long XtDefaultScanStart = 621355968000000000L; // new DateTime(1970, 1, 1, 0, 0, 0).Ticks
				return new DateTime(Get(BACKUPSCANSTART_VAL, XtDefaultScanStart));
			}
			set { OnPropertyChanging(BACKUPSCANSTART_VAL); Set(BACKUPSCANSTART_VAL, value.Ticks); OnPropertyChanged(BACKUPSCANSTART_VAL); }
		}

		public DateTime BackupScanEnd
		{
			get
			{
				const long XtDefaultScanEnd = 621356831990590000L; // new DateTime(1970, 1, 1, 23, 59, 59, 990).Ticks
				return new DateTime(Get(BACKUPSCANEND_VAL, XtDefaultScanEnd));
			}
			set { OnPropertyChanging(BACKUPSCANEND_VAL); Set(BACKUPSCANEND_VAL, value.Ticks); OnPropertyChanged(BACKUPSCANEND_VAL); }
		}

		public virtual bool VSSDisabled
		{
			get { 
				return true; 
				}
		}


		public string TransferServerAddress
		{
		
			get {
				return StaticTransferServerAddress;
			}
		}

		public int TransferServerPort
		{
			get {
				return StaticTransferServerPort;
			}
		}

		/// <summary>
		/// IdleWait defaults to 15*60*1000 and IdleCheck to 15*1000. None of the delay getters
		/// below has a setter, so they change only through storage.
		/// </summary>
		public virtual int IdleWait
		{
			get
			{
				return Get(IDLEWAIT_VAL, 15 * 60 * 1000);
			}
		}

		public virtual int IdleCheck
		{
			get
			{
				return Get(IDLECHECK_VAL, 15 * 1000);
			}
		}

		public virtual int IdleRebuildDelay
		{
			get
			{
				return Get(IDLEREBUILD_VAL, 0);
			}
		}
		public virtual int BusyRebuildDelay
		{
			get
			{
				return Get(BUSYREBUILD_VAL, 100);
			}
		}

		public virtual int IdleBackupScanDelay
		{
			get
			{
				return Get(IDLEBACKUP_VAL, 1);
			}
		}
		public virtual int BusyBackupScanDelay
		{
			get
			{
				return Get(BUSYBACKUP_VAL, 5);
			}
		}
		public virtual int IdleHashDelay
		{
			get
			{
				return Get(IDLEHASH_VAL, 0);
			}
		}
		public virtual int BusyHashDelay
		{
			get
			{
				return Get(BUSYHASH_VAL, 300);
			}
		}
		public virtual int IdleCommsDelay
		{
			get
			{
				return Get(IDLECOMMS_VAL, 0);
			}
		}
		public virtual int BusyCommsDelay
		{
			get
			{
				return Get(BUSYCOMMS_VAL, 20);
			}
		}
		public virtual int IdleTransferDelay
		{
			get
			{
				return Get(IDLETRANSFER_VAL, 0);
			}
		}
		public virtual int BusyTransferDelay
		{
			get
			{
				return Get(BUSYTRANSFER_VAL, 0);
			}
		}
		public virtual bool DelayHashWhenEmpty
		{
			get
			{
				return Get(DELAYHASH_VAL, false);
			}
		}
		public virtual int StartupScanDelay
		{
			get
			{
				return Get(STARTUPSCANDELAY_VAL, 3*60 * 1000);
			}
		}

		/// <summary>
		/// Builds a single line listing every delay, in a fixed order. Each placeholder index maps
		/// to the argument at the same position.
		/// </summary>
		public virtual string DelayTimes
		{
			get
			{
				return String.Format("DelayTimes - IdleWait {0}, IdleCheck {1}, IdleRebuildDelay {2}, BusyRebuildDelay {3}, IdleBackupScanDelay {4}, BusyBackupScanDelay {5}, IdleHashDelay {6}, BusyHashDelay {7}, DelayHashWhenEmpty {8}, IdleCommsDelay {9}, BusyCommsDelay {10}, StartupScanDelay {11}",
					IdleWait, IdleCheck, IdleRebuildDelay, BusyRebuildDelay, IdleBackupScanDelay, BusyBackupScanDelay, IdleHashDelay, BusyHashDelay, DelayHashWhenEmpty, IdleCommsDelay, BusyCommsDelay, StartupScanDelay);
			}
		}

		/// <summary>
		/// In-memory only. This limit and NasLimit are not persisted and reset with each instance.
		/// </summary>
		int clientLimit;
		public int ClientLimit
		{
			get
			{
				return clientLimit;
			}
			set
			{
				clientLimit = value;
			}
		}
		int nasLimit;
		public int NasLimit
		{
			get
			{
				return nasLimit;
			}
			set
			{
				nasLimit = value;
			}
		}

		public bool TransferTimeFiltering
		{
			get
			{
				return Get(TRANSFERTIMEFILTER_VAL, false);
			}
			set
			{
				Set(TRANSFERTIMEFILTER_VAL, value);
			}
		}

		public DateTime TransferFilterStart
		{
			get
			{
				const long XtDefaultScanStart = 621355968000000000L; // new DateTime(1970, 1, 1, 0, 0, 0).Ticks
				return new DateTime(Get(TRANSFERFILTERSTART_VAL, XtDefaultScanStart));
			}
			set
			{
				Set(TRANSFERFILTERSTART_VAL,value.Ticks);
			}
		}

		public DateTime TransferFilterEnd
		{
			get
			{
				const long XtDefaultScanEnd = 621356831990590000L; // new DateTime(1970, 1, 1, 23, 59, 59, 990).Ticks
				return new DateTime(Get(TRANSFERFILTEREND_VAL, XtDefaultScanEnd));
			}
			set
			{
				Set(TRANSFERFILTEREND_VAL, value.Ticks);
			}
		}


		/// <summary>
		/// Returns the value unchanged when it already has the target type, is assignable to it, or
		/// is a string array requested as an object array. Otherwise it tries Convert.ChangeType.
		/// Only InvalidCastException is caught here; it is logged and the unconverted value is
		/// returned. Other conversion exceptions propagate. Null is logged and returned as null.
		/// </summary>
		static object Cast(object value, Type type, string key, string prefix)
		{
			if (value != null)
			{
				if (value.GetType().Equals(type) ||
					(value is string[] && type.Equals(typeof(object[]))) ||
					type.IsAssignableFrom(value.GetType()))
				{
					return value;
				}

				try
				{
					value = Convert.ChangeType(value, type);
				}
				catch (InvalidCastException ex)
				{
					Gardalia.Mac.Logging.LogError("Cast {4} {0} ERR {2} is not {1} ({3})\r\n{5}", key, type.Name, value == null ? "[null]" : value.GetType().Name, value, prefix, ex);
				}
			}
			else
			{
				Gardalia.Mac.Logging.LogNormal("Cast {4} {0} ERR {2} is not {1} ({3})", key, type.Name, value == null ? "[null]" : value.GetType().Name, value, prefix);
			}
			return value;
		}

		/// <summary>
		/// These use the facade's global ConfigGet and ConfigSet rather than the per-user settings.
		/// They also bypass the Cache.
		/// </summary>
		static object ConfigGet<T>(string key)
		{
			return Cast(Gardalia.Mac.Facade.ConfigGet(key), typeof(T), key, "CGET");
		}

		static void ConfigSet<T>(string key, object value)
		{
			Gardalia.Mac.Facade.ConfigSet(key, Cast(value, typeof(T), key, "CSET"));
		}

		/// <summary>
		/// Reads an object array through Get and copies it element by element into a new T array. A
		/// null stored value yields null rather than an empty array.
		/// </summary>
		T[] GetArrayOf<T>(string key, object[] defaultValue)
		{
			T[] array = null;
			var items = Get(key, defaultValue);
			if (items != null)
			{
				array = new T[items.Length];
				Array.Copy(items, array, items.Length);
			}
			return array;
		}

		/// <summary>
		/// On a cache miss, fetches the setting from the facade with the default, converts it
		/// through Cast and caches it. A default returned on a miss is cached too. Later reads of
		/// that key then get it regardless of their own default, until the key is set, deleted or
		/// flushed. If the fetched value cannot be cast to T, the default is written back and
		/// returned.
		/// </summary>
		T Get<T>(string key, T defaultValue)
		{
			object value = defaultValue;
			lock (Cache)
			{
				try
				{
					if (!Cache.TryGetValue(key, out value))
					{
						// The (T) cast can throw InvalidCastException even after Cast, because
						// Cast returns unconvertible values unchanged. That exception is what the
						// catch below handles.
						Cache[key] = (T)(value = Cast(Gardalia.Mac.Facade.SettingGet(0x04, _username, key, defaultValue), typeof(T), key, "GET"));
					}
				}
				catch (InvalidCastException ex)
				{
					// Set takes the same Cache lock while it is already held. This works because
					// C# lock is reentrant on the same thread.
					Set(key, (T)(value = defaultValue));
					Gardalia.Mac.Logging.LogDetail("Get<{0}>(Key {1}, DefaultValue {2}) -> {3} ({4}) Invalid type, resetting to default value\r\n{5}", typeof(T).Name, key, defaultValue, value, value.GetType().Name, ex);
				}
			}
			return (T)value;
		}

		/// <summary>
		/// Writes to the cache and the facade under one lock, so readers never see one updated
		/// without the other. A null value becomes a delete.
		/// </summary>
		protected void Set<T>(string key, T value)
		{
			// Do not set to null, broken interface
			if (null == (object)value)
			{
				Del(key);
			}
			else
			{
				lock (Cache)
				{
					Gardalia.Mac.Facade.SettingSet(0x04, _username, key, Cache[key] = value);
				}
			}
		}

		/// <summary>
		/// The cache entry is dropped first, so a concurrent read after this point fetches from the
		/// facade.
		/// </summary>
		protected void Del(string key)
		{
			DelCache(key);
			Gardalia.Mac.Facade.SettingDelete(0x04, _username, key);
		}

		protected void DelCache(string key)
		{
			lock (Cache)
			{
				if (Cache.ContainsKey(key))
				{
					Cache.Remove(key);
				}
			}
		}

		/// <summary>
		/// Only the value name is used. The entry is dropped so the next Get re-reads it from
		/// storage.
		/// </summary>
		public void InvalidateSettingCache(ConfigurationValueType type, string username, string valueName)
		{
			DelCache(valueName);
		}

		public void CreateVistaShortcut()
		{
		}

		public void CreateVistaShortcut(string path)
		{
		}

		/// <summary>
		/// Persists the staged sync time as LastDownSync and then clears the pre-sync time. It does
		/// nothing when nothing is staged.
		/// </summary>
		public void CommitSyncTime()
		{
			if (_syncstart.Length == 0)
			{
				return;
			}
			LastDownSync = _syncstart;
			DeletePreSyncTime();
		}

		public void DeleteLastSyncTime()
		{
			Del(LASTSYNC_VAL);
		}

		/// <summary>
		/// Unlike CommitSyncTime, this leaves the pre-sync time in place.
		/// </summary>
		public void CommitDownloadTime()
		{
			if (_downloadstart.Length == 0)
			{
				return;
			}
			Set(LASTDOWNLOAD_VAL, Convert.ToBase64String(_downloadstart));
		}

		/// <summary>
		/// Call at startup and pair it with SetShutdownValue on a clean exit. DidShutdownCorrectly
		/// reports whether that pairing held.
		/// </summary>
		public void SetStartupValue()
		{
			Set(STARTUP_VAL, 1);
		}

		public void SetShutdownValue()
		{
			Del(STARTUP_VAL);
		}

		/// <summary>
		/// Both buffers are filled before the commits because CommitSyncTime deletes the pre-sync
		/// time. If no pre-sync time is stored, both buffers are empty and both commits do nothing.
		/// </summary>
		public void SetFinishedPreSync()
		{
			_syncstart = (byte[])PreSyncTime.Clone();
			_downloadstart = (byte[])PreSyncTime.Clone();
			CommitSyncTime();
			CommitDownloadTime();
			DeletePreSyncTime();
		}

		public void DeletePreSyncTime()
		{
			Del(PRESYNCTIME_VAL);
		}

		public void SetFinishedIntegritySync()
		{
			Del(INTEGRITYTIME_VAL);
		}

		/// <summary>
		/// Grows by 30000 while below 300000: 30000, 60000 and so on up to 300000, where it stays.
		/// The download and upload versions follow the same pattern.
		/// </summary>
		public int IncreaseShareInterval()
		{
			if (_shareinterval < MAX_SLOW_INTERVAL)
			{
				_shareinterval += SLOW_INTERVAL_INCREASE;
			}

			return _shareinterval;
		}

		/// <summary>
		/// Resets to the step size of 30000, which also equals the starting value.
		/// </summary>
		public int ResetShareInterval()
		{
			_shareinterval = SLOW_INTERVAL_INCREASE;

			return _shareinterval;
		}

		public int IncreaseDownloadInterval()
		{
			if (_downloadinterval < MAX_SLOW_INTERVAL)
			{
				_downloadinterval += SLOW_INTERVAL_INCREASE;
			}

			return _downloadinterval;
		}

		public int ResetDownloadInterval()
		{
			_downloadinterval = SLOW_INTERVAL_INCREASE;

			return _downloadinterval;
		}

		public int IncreaseUploadInterval()
		{
			if (_uploadinterval < MAX_SLOW_INTERVAL)
			{
				_uploadinterval += SLOW_INTERVAL_INCREASE;
			}

			return _uploadinterval;
		}

		public int ResetUploadInterval()
		{
			_uploadinterval = SLOW_INTERVAL_INCREASE;

			return _uploadinterval;
		}

		/// <summary>
		/// Steps down by 2000 while above 2000. Because every value stays a multiple of 2000, it
		/// stops at exactly 2000, for example 30000, then 28000, down to 2000.
		/// </summary>
		public int DecreaseSyncInterval()
		{
			if (_syncinterval > MIN_SYNC_INTERVAL)
			{
				_syncinterval -= SYNC_INTERVAL_INCREASE;
			}

			return _syncinterval;
		}

		/// <summary>
		/// Steps up by 2000 until it reaches 30000.
		/// </summary>
		public int IncreaseSyncInterval()
		{

			if (_syncinterval < MAX_SYNC_INTERVAL)
			{
				_syncinterval += SYNC_INTERVAL_INCREASE;
			}

			return _syncinterval;
		}

		/// <summary>
		/// A reset moves the sync interval to its maximum, the slowest polling rate.
		/// </summary>
		public int ResetSyncInterval()
		{
			_syncinterval = MAX_SYNC_INTERVAL;

			return _syncinterval;
		}

		/// <summary>
		/// A negative stored size reads as 1, while 0 passes through unchanged. The default is
		/// 4*1024.
		/// </summary>
		public int LogBuffersize
		{
			get
			{
				var value = Get(LOGBUFFERSIZE_VAL, 4 * 1024);
				return value < 0 ? 1 : value;
			}
			set
			{
				Set(LOGBUFFERSIZE_VAL, value);
			}
		}

		public int StackWorkerDelay
		{
			get
			{
				return Get(STACKWORKERDELAY_VAL, 200);
			}
		}


		public bool IsRemovableStorage
		{
			get { return false; }
		}

		public bool IsLocalStorage
		{
			get { return true; }
		}

		public bool IsNetworkStorage
		{
			get { return false; }
		}

		/// <summary>
		/// Uses a null default so that an absent setting can be detected. The answer depends on
		/// what is already cached under this key.
		/// </summary>
		public bool IsCacheFolderSet
		{
			get
			{
				var cache = Get<string>(CACHELOCATION_VAL, null);
				return cache != null;
			}
		}

		public void CreateVistaShortcut(string path, string productName)
		{
		}

		/// <summary>
		/// Forces every later Get to re-read from the facade.
		/// </summary>
		public void FlushCache()
		{
			lock (Cache)
			{
				Cache.Clear();
			}
		}

		public bool ShowStatusPanes { get; set; }

		public bool ShowHiddenOnManageBackups { get; set; }

		public void CreateOffice2013CloudStorageEntries() { }
		public void DeleteOffice2013CloudStorageEntries() { }

		public bool UseAESNI { get; set; }

		public bool RememberMe { get; set; }

		public bool ForceLogin { get; set; }

		public bool ForceDisableAnalytics { get { return true; } }
		public ClientType ClientType
		{
			get { return ClientType.MacDesktop; }
		}

		public string GardaliaServerConfigUrlFormat
		{
			get { return "http://files.<DOMAIN>/static/client/Config-Mac.xml"; }
		}
		public string NetVersion
		{
			get { return "Mono";
			}
		}


		/// <summary>
		/// Asks the host for the file-types data path. It then combines the result of
		/// GetDirectoryName on that path with "LocalExclusions.dat", so the file sits beside the
		/// host's data file.
		/// </summary>
		public string LocalExclusionsPath
		{
			get { 
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetFileTypesDatPath, 0);
				string path = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
				Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
				path = System.IO.Path.Combine(path.GetDirectoryName(), "LocalExclusions.dat");
				return path;
				}
		}

		public string LDFolderName
		{
			get { return ".LD";
				}
		}


		public string DefaultBaseDomain
		{
			get { 
				return "storage.example";
				}
		}
		
		public string BrandingPath
		{
			get
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/Library/Application Support/Gardalia";
			}
		}

		/// <summary>
		/// Only reseller brands have a logo. The file is named "logo-" plus the brand number with a
		/// .bmp extension under BrandingPath, and a missing file yields null.
		/// </summary>
		public Gardalia.Objects.ThumbnailData ResellerBranding
		{
			get
			{
				if (!BrandID.IsResellerBrand())
				{
					return null;
				}
				var path = System.IO.Path.Combine(BrandingPath, "logo-" +BrandID + ".bmp");
				if (!System.IO.File.Exists(path))
				{
					return null;
				}
				var data = System.IO.File.ReadAllBytes(path);
				return new Gardalia.Objects.ThumbnailData(BrandID, data, null, null);
			}
			set
			{
				if (!BrandID.IsResellerBrand())
				{
					return;
				}
				var path = System.IO.Path.Combine(BrandingPath, "logo-" +BrandID + ".bmp");

				// A null or empty thumbnail deletes the logo file. Only the write is guarded: a
				// failed write is reported through Debug and leaves no logo saved.
				if (value == null || value.Thumbnail.Length == 0)
				{
					System.IO.File.Delete(path);
				}
				else
				{
					try
					{
						System.IO.File.WriteAllBytes(path, value.Thumbnail);
					}
					catch (Exception ex)
					{
						Debug.Write(string.Format("Error saving bad reseller branding to '{1}':{0}{2}", Environment.NewLine, path, ex));

					}
				}
			}
		}

		/// <summary>
		/// Returns the same host path that LocalExclusionsPath starts from, without modification.
		/// </summary>
		public string PriorityFilePath {
			get {
				Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eGetFileTypesDatPath, 0);
			string b = Gardalia.Mac.ResponseHandler.ResponseExecuteString();
			Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
			return b;
			}
		}
		#endregion
			
		#region INotifyPropertyChanged implementation
		public event PropertyChangingEventHandler PropertyChanging;
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// The handler is copied to a local before the null check. A subscriber removed on another
		/// thread between the check and the call therefore cannot cause a null invocation.
		/// </summary>
		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		protected void OnPropertyChanging(string propertyName)
		{
			PropertyChangingEventHandler handler = PropertyChanging;
			if (handler != null)
			{
				handler(this, new PropertyChangingEventArgs(propertyName));
			}
		}
		#endregion
	}
}
