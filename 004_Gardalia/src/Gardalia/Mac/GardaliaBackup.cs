/*
 * Serves backup commands by dispatching on the CommandType fixed at construction to one of four
 * Execute entry points, chosen by the kind of result the caller wants: int, string, string array
 * or object. Most of the work goes through one static backup set proxy shared by every instance:
 * CreateBackupSetProxy or AddBackupDirectories fills it, the include, exclude, extension and
 * scan-setting commands edit it, and a commit runs asynchronously and clears it in its completion
 * callback. Most getters that read the proxy return null, 0 or an empty string while none exists.
 * NAS counts and servers bypass the proxy and go straight to the user session.
 */
using System;
using Gardalia.Objects;
using Gardalia.Interfaces;
using Gardalia.Lib.Cryptography;

namespace Gardalia.Mac
{
    public class GardaliaBackup : Command, IFileProgress
    {
        /// <summary>
        /// The platform separator as a string, used to give paths a trailing separator before
        /// exclusion matching.
        /// </summary>
        private static readonly string DirectorySeparator = System.IO.Path.DirectorySeparatorChar.ToString();
        
        private CommandType commandType;
        /// <summary>
        /// Static, so a proxy created through one command object is seen by every later one until a
        /// commit callback or eClearBackupSetProxy sets it back to null.
        /// </summary>
        static Gardalia.Interfaces.IBackupSetProxy _backupSetProxy;
        /// <summary>
        /// Per instance: set by BackupSetCommit and SetupBackupsForWelcome, then read and reset by
        /// the completion callback on this same object, so a completion response is sent only after
        /// one of those two paths.
        /// </summary>
        bool notifyBackupComplete;
        
        public GardaliaBackup(CommandType type)
        {
            commandType = type;
        }
        
        /// <summary>
        /// Cases that only perform an action break out and return 0, as does any type not listed
        /// here.
        /// </summary>
        public override int Execute()
        {
            switch (commandType)
            {
            case CommandType.eAreAnyDirectoriesAlreadyBackedUp:
                return AreAnyDirectoriesAlreadyBackedUp();
            case CommandType.eAddBackupDirectories:
                AddBackupDirectories();
                break;
            case CommandType.eBackupSetIncludePath:
                AddBackupsetIncludePath();
                break;
            case CommandType.eBackupSetExcludePath:
                AddBackupsetExcludePath();
                break;
            case CommandType.eBackupSetCommit:
                BackupSetCommit();
                break;
            case CommandType.eCreateBackupSetProxy:
                CreateBackupSetProxy();
                break;
            case CommandType.eClearBackupSetProxy:
                ClearBackupSetProxy();
                break;
            case CommandType.eBackupSetClearData:
                BackupSetProxyClearData();
                break;
            case CommandType.eBackupSetIsIncludedForBackup:
                return BackupSetIsIncludedForBackup();
            case CommandType.eBackupWelcomeSetup:
                SetupBackupsForWelcome();
                break;
            case CommandType.eBackupSetScheduledTime:
                SetScheduledBackupTime();
                break;
            case CommandType.eGetScheduledBackupTimeHours:
                return GetScheduledBackupTimeHours();
            case CommandType.eGetScheduledBackupTimeMinutes:
                return GetScheduledBackupTimeMinutes();
            case CommandType.eBackupGetRTSState:
                return BackupGetRTSState();
            case CommandType.eBackupSetRTSState:
                BackupSetRTSState();
                break;
            case CommandType.eBackupRunManualScan:
                BackupRunManualScan();
                break;
            case CommandType.eBackupSetExcludedExts:
                BackupSetExcludedExts();
                break;
            case CommandType.eSetBackupScanSettings:
                SetBackupScanDetails();
                break;
            case CommandType.eUpdateNasCount:
                return UpdateNasCount();
            case CommandType.eSetServerForNas:
                return SetServerForNas();
            case CommandType.eBackupSetRootNodePath:
                AddBackupsetRootNodePath();
                break;
            case CommandType.eBackupIsServerExcluded:
                // The path is passed through unchanged; IsServerExcluded does the lower-casing and
                // separator handling.
                string path = (string) parameters["path"];
                return IsServerExcluded(path);
            case CommandType.eBackupSetExtensions:
                return SetBackupSetExtensions();

            }
            
            return 0;
        }
        
        public override string ExecuteStringResponse()
        {
            switch (commandType)
            {
            case CommandType.eBackupGetStatus:
                return BackupGetStatus();
            case CommandType.eBackupGetWatchStatus:
                return BackupGetWatchStatus();
            }

            // Any type not handled here gets the literal text "Unimplemented" rather than null.
            return "Unimplemented";
        }
        
        public override string[] ExecuteArrayResponse()
        {
            switch (commandType)
            {
            case CommandType.eBackupSetGetBackupRootPaths:
                return GetBackupRootPaths();
            case CommandType.eBackupGetExcludedExts:
                return BackupGetExcludedExts();
            case CommandType.eBackupSetGetBackupExclusions:
                return GetBackupExclusionPaths();
            case CommandType.eBackupSetGetBackupInclusions:
                return GetBackupInclusionPaths();
            case CommandType.eBackupGetExtensions:
                return GetBackupSetExtensions();
            case CommandType.eBackupSetGetBackupRootNodes:
                return GetBackupsetRootNodePath();
            }
            // Null is the answer for every type without an array result.
            return null;
        }

        public override object ExecuteObjectResponse()
        {
            switch (commandType)
            {
            case CommandType.eGetBackupScanSettings:
                return GetBackupScanSettings();
            case CommandType.eRetrieveNasSettings:
                return RetrieveNasSettings();
            case CommandType.eGetServerForNas:
                return GetServerForNas();
            }
            return null;
        }

        /// <summary>
        /// Returns a count, not a flag: for three paths of which two already have file metadata,
        /// the result is 2, and 0 means none are known.
        /// </summary>
        public int AreAnyDirectoriesAlreadyBackedUp()
        {
            string[] filePaths = (string[])parameters["filelist"];
            int count = 0;
            foreach (string filePath in filePaths)
            {
                Gardalia.Objects.GardaliaFileData fileData = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath(filePath);
                if (fileData != null)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Always replaces the shared proxy with a fresh one, discarding any proxy already held,
        /// then includes each path and starts an asynchronous commit. A user session is started
        /// first if none exists, because the proxy comes from that session's metadata handler.
        /// </summary>
        public void AddBackupDirectories()
        {
            string[] filePaths = (string[]) parameters["filelist"];
            
            if (LanveVan.Startup.UserSession == null)
                LanveVan.Startup.StartUserSessionForBackup();
            
            _backupSetProxy = LanveVan.Startup.UserSession.MetadataHandler.CreateBackupSetProxy();
            
            foreach (string filePath in filePaths)
            {
                _backupSetProxy.BackupSet.IncludePathForBackup(filePath);
            }
            
            // BackupCompleteWelcome runs when the commit finishes; it sends a response only if
            // notifyBackupComplete was set beforehand, as SetupBackupsForWelcome does.
            _backupSetProxy.CommitAsync(this, BackupCompleteWelcome);
        }

        /// <summary>
        /// The proxy is cleared before any response, so the next command finds no proxy; the flag
        /// is reset afterwards, so a later commit reports only if something sets it again.
        /// </summary>
        private void BackupCompleteWelcome(BackupResult result)
        {
            ClearBackupSetProxy();
            
            if(notifyBackupComplete) {
                ResponseHandler.ResponseStart(ResponseType.eBackupCompleteWelcome, 0);
                ResponseHandler.ResponseSetIntArgument("val", (short)result);
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
            }
            notifyBackupComplete = false;
        }
        
        /// <summary>
        /// These IFileProgress members have empty bodies, so when this object is handed to
        /// CommitAsync any progress calls made on it have no effect.
        /// </summary>
        public void SetProgress(double percent)
        {
        }
        void IFileProgress.SetProgress(int current, int total)
        {
        }

        public void SetFilename(string name)
        {
        }
        
        public void CloseForm()
        {
        }

        private void CloseFormImpl(object sender, EventArgs e)
        {
        }
        
        /// <summary>
        /// Null, not an empty array, stands for no proxy, no set or no roots. The array is sized
        /// from the first read of BackupRootPaths and filled from a second read of the same
        /// property.
        /// </summary>
        private string[] GetBackupRootPaths() 
        {
           if(_backupSetProxy == null)
               return null;
            if(_backupSetProxy.BackupSet == null) 
                return null;
            
           System.Collections.ICollection rootPaths = _backupSetProxy.BackupSet.BackupRootPaths;
            if(rootPaths == null || rootPaths.Count == 0)
                return null;
            
            string[] ret = new string[rootPaths.Count];
                      
            int i = 0;
            foreach(string str in _backupSetProxy.BackupSet.BackupRootPaths) {
                ret[i] = str;
                i++;
            }
            
            return ret;
        }
        
        /// <summary>
        /// The proxy's root node list as a new array, or null when there is no proxy or the list is
        /// null or empty.
        /// </summary>
        private string[] GetBackupRootNodes() 
        {
            if(_backupSetProxy == null)
                return null;
            
            System.Collections.Generic.List<string> nodes = _backupSetProxy.RootNodes;
            
            if(nodes == null || nodes.Count == 0)
                return null;
            
            return	nodes.ToArray();
        }
        
        /// <summary>
        /// Flattens the exclusions of every backup root into one array in root order. Null means no
        /// proxy, set or roots, but roots that all have no exclusions give an empty array instead.
        /// </summary>
        public string[] GetBackupExclusionPaths() 
        {
            if(_backupSetProxy == null)
                return null;
            if(_backupSetProxy.BackupSet == null) 
                return null;
            
            System.Collections.ICollection exculsionPaths = _backupSetProxy.BackupSet.BackupRoots;
            if(exculsionPaths == null || exculsionPaths.Count == 0)
                return null;
            
            System.Collections.Generic.List<string> ret = new System.Collections.Generic.List<string>();
            
            foreach(Gardalia.Factory.BackupRoot root in exculsionPaths) {
                foreach(string str in root.Exclusions) {
                    ret.Add(str);
                }
            }
            
            return ret.ToArray();
        }
        
        /// <summary>
        /// Same flattening as GetBackupExclusionPaths, collecting each root's inclusions instead of
        /// its exclusions.
        /// </summary>
        public string[] GetBackupInclusionPaths() 
        {
            if(_backupSetProxy == null)
                return null;
            if(_backupSetProxy.BackupSet == null) 
                return null;
            
            System.Collections.ICollection exculsionPaths = _backupSetProxy.BackupSet.BackupRoots;
            if(exculsionPaths == null || exculsionPaths.Count == 0)
                return null;
            
            System.Collections.Generic.List<string> ret = new System.Collections.Generic.List<string>();
            
            foreach(Gardalia.Factory.BackupRoot root in exculsionPaths) {
                foreach(string str in root.Inclusions) {
                    ret.Add(str);
                }
            }
            
            return ret.ToArray();
        }
        
        /// <summary>
        /// Serialises each excluded-extension entry as four consecutive strings: extension,
        /// description, "NO" for a system entry or "YES" otherwise, then the localisation key. Two
        /// entries give an eight-element array, and SetBackupSetExtensions reads the same layout
        /// back.
        /// </summary>
        public string[] GetBackupSetExtensions() 
        {
            if(_backupSetProxy == null)
                return null;
            
            if(_backupSetProxy.ExcludedExtensions == null)
                return null;
            
            System.Collections.ICollection exts = _backupSetProxy.ExcludedExtensions;
            if(exts == null || exts.Count == 0)
                return null;
            
            System.Collections.Generic.List<string> exc = new System.Collections.Generic.List<string>();
            
            foreach(LocalBackupExclusions str in exts) {
                exc.Add( str.Extension);
                exc.Add(str.Description);
                
                if(str.IsSystem)
                    exc.Add("NO");
                else
                    exc.Add("YES");
                
                exc.Add(str.LocalisationKey);
            }
            
            return exc.ToArray();
        }
        
        /// <summary>
        /// Parses the four-strings-per-entry layout written by GetBackupSetExtensions and replaces
        /// the proxy's whole excluded-extension list. Returns 0 only when there is no proxy,
        /// otherwise 1.
        /// </summary>
        public int SetBackupSetExtensions() 
        {
            if(_backupSetProxy == null)
                return 0;
                
            
            string[] exts = ((string[])parameters["val"]);
            
            
            System.Collections.Generic.List<LocalBackupExclusions> exclusions = new System.Collections.Generic.List<LocalBackupExclusions>();
            
            int count = 0;
            // Integer division drops a partial group: ten strings give two entries and the last
            // two are ignored, while fewer than four strings give an empty list.
            for(int i = 0; i < (exts.Length / 4); i++) {
                LocalBackupExclusions local = new LocalBackupExclusions();
                local.Extension = exts[count++];
                local.Description = exts[count++];
                // Only the exact text "YES" marks a user entry; any other value, including "yes",
                // makes it a system entry.
                local.IsSystem = (exts[count++] != "YES");
                local.LocalisationKey = exts[count++];
                
                exclusions.Add(local);
            }
                                        
            _backupSetProxy.ExcludedExtensions = exclusions;
            return 1;
        }
        
        /// <summary>
        /// Lower-cases the path and makes sure it ends with the separator, so "/Volumes/Share" is
        /// compared as "/volumes/share/". Returns 1 at the first server exclusion whose Compare
        /// matches, else 0. A proxy must already exist, since its ServerExclusions are read
        /// directly.
        /// </summary>
        public int IsServerExcluded(string path)
        {
            string modifiedpath = path.ToLower();
            if (!modifiedpath.EndsWith(DirectorySeparator))
            {
                modifiedpath = modifiedpath + DirectorySeparator;
            }

            foreach (Gardalia.Objects.BackupExclusion exclusion in _backupSetProxy.ServerExclusions)
            {
                if (exclusion.Compare(modifiedpath, false))
                    return 1;
            }
            return 0;
        }

        /// <summary>
        /// Copies the proxy's root node list into a new array; null means no proxy or a null or
        /// empty list.
        /// </summary>
        private string[] GetBackupsetRootNodePath() 
        {
            if(_backupSetProxy == null)
                return null;
            
             System.Collections.Generic.List<string> rootPaths = _backupSetProxy.RootNodes;
            if(rootPaths == null || rootPaths.Count == 0)
                return null;
            
            string[] ret = new string[rootPaths.Count];
                      
            int i = 0;
            foreach(string str in rootPaths) {
                ret[i] = str;
                i++;
            }
            
            return ret;
        }
        
        /// <summary>
        /// Appends the name as is, so adding the same name twice lists it twice; a proxy must
        /// already exist.
        /// </summary>
        private void AddBackupsetRootNodePath() 
        {
            string filename = (string)parameters["filename"];
            _backupSetProxy.RootNodes.Add(filename);
        }
    
        /// <summary>
        /// Adds the path to the set's inclusions and logs the string IncludePathForBackup returns;
        /// a proxy with a backup set must already exist.
        /// </summary>
        private void AddBackupsetIncludePath()
        {
            string filename = (string)parameters["filename"];
            
            string res = _backupSetProxy.BackupSet.IncludePathForBackup(filename);
            Logging.LogVerbose(string.Format("Filename is {0}, result was {1}", filename, res));
        }

        /// <summary>
        /// Same precondition as the include command: a proxy with a backup set must already exist.
        /// </summary>
        private void AddBackupsetExcludePath() 
        {
            string filename = (string)parameters["filename"];
            _backupSetProxy.BackupSet.ExcludePathForBackup(filename);
        }
        
        /// <summary>
        /// The flag is set before the commit starts, so BackupComplete, running on this same
        /// object, sends eBackupComplete when the commit ends.
        /// </summary>
        private void BackupSetCommit()
        {
            Logging.LogVerbose("Calling BackupSet Async Commit");
            notifyBackupComplete = true;
            _backupSetProxy.CommitAsync(this, BackupComplete);
        }
        
        /// <summary>
        /// Logs the result, drops the shared proxy, then reports only if the flag is still set, and
        /// resets it.
        /// </summary>
        private void BackupComplete(BackupResult result)
        {
            Logging.LogVerbose(string.Format("BackupComplete, Result was {0}", result));
            ClearBackupSetProxy();

            if(notifyBackupComplete) {
                ResponseHandler.ResponseStart(ResponseType.eBackupComplete, 0);
                ResponseHandler.ResponseSetIntArgument("val", (short)result);
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
            }
            notifyBackupComplete = false;
        }

        /// <summary>
        /// Creates a proxy only if none exists, so repeated calls keep the edits already made; the
        /// asserts require a running session with a metadata handler.
        /// </summary>
        private void CreateBackupSetProxy()
        {
            if(_backupSetProxy == null) {
                
                MacDebug.DebugAssert(LanveVan.Startup.UserSession != null, "UserSession must exist");
                MacDebug.DebugAssert(LanveVan.Startup.UserSession.MetadataHandler != null, "MetadataHandler must exist");
                _backupSetProxy = LanveVan.Startup.UserSession.MetadataHandler.CreateBackupSetProxy();
            }
        }

        /// <summary>
        /// Empties the existing proxy's data but keeps the proxy object, whereas
        /// ClearBackupSetProxy drops the reference altogether.
        /// </summary>
        private void BackupSetProxyClearData()
        {
            if (_backupSetProxy != null)
                _backupSetProxy.Clear();
        }

        private void ClearBackupSetProxy()
        {
            _backupSetProxy = null;
        }
        
        /// <summary>
        /// Returns 1 if the proxy's set includes the file, and 0 if it does not or there is no
        /// proxy.
        /// </summary>
        private int BackupSetIsIncludedForBackup()
        {
            if(_backupSetProxy == null)
                return 0;

            string filename = (string)parameters["filename"];
            
            if(_backupSetProxy.BackupSet.IsIncludedForBackup(filename, false))
                return 1;
            
            return 0;
        }
        
        /// <summary>
        /// Maps a file's backup state to a display string. Files that the proxy's set does not
        /// include return early. For an included file with metadata whose HasChanged is set, the
        /// result is "scheduled for backup". An included file with no metadata yet gets the same
        /// text only if the session handler's own backup set also includes it, else "not selected
        /// for backup".
        /// </summary>
        private string BackupGetStatus()
        {
            if(_backupSetProxy == null)
                return "";
            
            string filename = (string)parameters["filename"];

            if(!_backupSetProxy.BackupSet.IsIncludedForBackup(filename, false))
                return ("not selected for backup");
            
            IMetaDataHandler handler = LanveVan.Startup.UserSession.MetadataHandler;
            // The lookup goes through GetRelativePath of the full path, not the path as given.
            GardaliaFileData fileData = handler.GetFileDataByPath(handler.GetRelativePath(filename));
            
            // The checks are exclusive, so the first matching branch decides
            // the result.
            BackupStatus status = BackupStatus.NotBackedUp;
            if(fileData != null) {
                if(fileData.DontTransfer)
                        status = BackupStatus.Excluded;
                else if(fileData.HasChanged)
                    status = BackupStatus.BackingUp;
                else
                    status = BackupStatus.BackedUp;
            }
            
            else if(handler.BackupSet.IsIncludedForBackup(filename, false))
                status = BackupStatus.BackingUp;
            
            // Convert backup status to enum "Message" for native mac code to use
            switch(status) {
                case BackupStatus.Unknown: return "unknown";
                case BackupStatus.Excluded: return "excluded from backup";
                case BackupStatus.BackedUp: return "backed up";
                case BackupStatus.BackingUp: return "scheduled for backup";
                case BackupStatus.BackupPending: return "backup pending";
                case BackupStatus.NotBackedUp: return "not selected for backup";
            }
            
            // Reached only for a status value with no case above.
            return "";
            
        }
        
        /// <summary>
        /// Returns the set's watch status as its enum name, an empty string when there is no proxy,
        /// and "None" for any value not listed.
        /// </summary>
        private string BackupGetWatchStatus()
        {
            if(_backupSetProxy == null)
                return "";
            
            string filename = (string)parameters["filename"];
            
            // Convert watch status to enum "Message" for native mac code to use
            switch(_backupSetProxy.BackupSet.GetWatchStatus(filename, false)) {
                case BackupWatchStatus.Excluded: {
                    return "Excluded";
                }
                    
                case BackupWatchStatus.HasWatchedChildren: {
                    return "HasWatchedChildren";
                }                                

                case BackupWatchStatus.None: {
                    return "None";
                }
                case BackupWatchStatus.Watched: {
                    return "Watched";
                }

                case BackupWatchStatus.WatchedWithExclusions: {
                    return "WatchedWithExclusions";
                }
                    
            }
            
            return "None";
            
        }

        /// <summary>
        /// Setting the flag before AddBackupDirectories is what makes BackupCompleteWelcome send
        /// eBackupCompleteWelcome; a plain eAddBackupDirectories command does not set it.
        /// </summary>
        private void SetupBackupsForWelcome()
        {
            notifyBackupComplete = true;
            AddBackupDirectories();
        }
        
        private void SetScheduledBackupTime()
        {
            if(_backupSetProxy == null)
                return;
           return;
        }

        private int GetScheduledBackupTimeHours()
        {
            int backupTimeHours = -1; //Invalid val
            return backupTimeHours;
        }

        private int GetScheduledBackupTimeMinutes()
        {
            int backupTimeMinutes = -1; //Invalid val
            return backupTimeMinutes;
        }

        /// <summary>
        /// Returns 1 when folder watchers are enabled on the proxy, otherwise 0, including when
        /// there is no proxy.
        /// </summary>
        private int BackupGetRTSState()
        {
            if(_backupSetProxy == null)
                return 0;
            
            if(_backupSetProxy.FolderWatchersEnabled)
                return 1;
            
            return 0;
        }
        
        private void BackupSetRTSState()
        {
            if(_backupSetProxy == null)
                return;

            // Only exactly 1 enables watchers, and 0, 2 or any other value disables them. The
            // (int) cast unboxes, so the value must arrive as a boxed int.
            int state = (int)parameters["val"];
            if(state == 1)
                _backupSetProxy.FolderWatchersEnabled = true;
            else
                _backupSetProxy.FolderWatchersEnabled = false;
        }
        
        /// <summary>
        /// Does nothing without a user session; otherwise asks the session to scan now.
        /// </summary>
        private void BackupRunManualScan()
        {
            if(LanveVan.Startup.UserSession == null)
                return;
            
            Logging.LogVerbose("BackupRunManualScan");
            LanveVan.Startup.UserSession.RunBackupScanNow(true);
        }
        
        private void BackupSetExcludedExts()
        {
            if(_backupSetProxy == null)
                return;
            
            string[] values = (string[])parameters["val"];
            
            // The values are copied into a new list, so later changes to the caller's array do not
            // reach the proxy.
            _backupSetProxy.BackupExcludedExtensions = new System.Collections.Generic.List<string>(values);
        }

        private string[] BackupGetExcludedExts()
        {
            if(_backupSetProxy == null)
                return null;
            
            // ToArray returns a copy, so callers cannot change the proxy's list through the
            // result.
            return _backupSetProxy.BackupExcludedExtensions.ToArray();
        }
        
        /// <summary>
        /// Exports scan settings in the caller's units: the period converted from milliseconds to
        /// whole hours, the start and end times as seconds since midnight, and the two switches as
        /// 1 or 0.
        /// </summary>
        private object GetBackupScanSettings()
        {
            if(_backupSetProxy == null)
                return null;
            
            System.Collections.Hashtable scanSettings = new System.Collections.Hashtable();
            // Integer division rounds down and Max keeps at least 1: 7,200,000 ms gives 2, while
            // 1,800,000 ms gives 0, which is raised to 1.
            scanSettings["ScanPeriod"] = Math.Max(_backupSetProxy.BackupScanPeriod / 3600000L, 1L);
            Logging.LogVerbose("Passing BackupStartTime as " + _backupSetProxy.BackupStartTime.TimeOfDay.TotalSeconds);
            // Only the time of day is sent, so 02:30 becomes 9000 seconds whatever the date part
            // holds.
            scanSettings["BackupStartTime"] = _backupSetProxy.BackupStartTime.TimeOfDay.TotalSeconds;
            Logging.LogVerbose("Passing BackupEndTime as " + _backupSetProxy.BackupEndTime.TimeOfDay.TotalSeconds);
            scanSettings["BackupEndTime"] = _backupSetProxy.BackupEndTime.TimeOfDay.TotalSeconds;
            scanSettings["FolderWatchersEnabled"] = _backupSetProxy.FolderWatchersEnabled ? 1 : 0;
            scanSettings["BackupScanFiltering"] = _backupSetProxy.BackupScanFiltering ? 1 : 0;
            
            return scanSettings;
        }
        
        /// <summary>
        /// Applies the settings with dependencies between them. Filtering is stored as true only
        /// when watchers are off, and the period is written only when watchers are off. The start
        /// and end times are written whenever filtering was requested, even if watchers then force
        /// the stored filtering flag to false.
        /// </summary>
        private void SetBackupScanDetails()
        {
            if(_backupSetProxy == null)
                return;
            
            // Both switches are unboxed as int and only exactly 1 counts as on.
            bool watchersEnabled = (int)parameters["FolderWatchersEnabled"] == 1;
            bool scanFiltering = (int)parameters["BackupScanFiltering"] == 1;
            
            Logging.LogVerbose("Setting BackupScanFiltering");            
            // Watchers take precedence: with FolderWatchersEnabled at 1, filtering is stored as
            // false whatever BackupScanFiltering says.
            _backupSetProxy.BackupScanFiltering = scanFiltering && !watchersEnabled;
            
            Logging.LogVerbose("Setting FolderWatchersEnabled");
            _backupSetProxy.FolderWatchersEnabled = watchersEnabled;
            
            if (!watchersEnabled)
            {
                Logging.LogVerbose("Setting BackupScanPeriod");
                // Converts hours to milliseconds in int arithmetic: 3 gives 10,800,000, and the
                // product stays within int range only up to 596 hours.
                _backupSetProxy.BackupScanPeriod = 3600000 * (int)parameters["ScanPeriod"];
            }
            if (scanFiltering)
            {
                // The incoming value is read as ticks, and only its time of day is kept, rebuilt
                // as a DateTime at the start of DateTime's range. Ticks for one day plus one hour
                // therefore store one hour. GetBackupScanSettings returns seconds, while this
                // reads ticks.
                _backupSetProxy.BackupStartTime = new DateTime(new DateTime(Convert.ToInt64(parameters["BackupStartTime"])).TimeOfDay.Ticks);
                Logging.LogVerbose("Setting BackupStartTime to " + _backupSetProxy.BackupStartTime.ToString());
                _backupSetProxy.BackupEndTime = new DateTime(new DateTime(Convert.ToInt64(parameters["BackupEndTime"])).TimeOfDay.Ticks);                
                Logging.LogVerbose("Setting BackupEndTime to " + _backupSetProxy.BackupEndTime.ToString());
            }
        }
        
        /// <summary>
        /// Returns null when the session reports failure; otherwise a table of the four usage and
        /// limit numbers under the keys "nasused", "clientused", "clientlimit" and "naslimit". A
        /// user session must exist.
        /// </summary>
        private object RetrieveNasSettings()
        {
            int nasUsage = 0;
            int clientUsage = 0;
            int clientLimit = 0;
            int nasLimit = 0;
            
            if(!LanveVan.Startup.UserSession.RetrieveNasSettings(out clientLimit, out nasLimit, out clientUsage, out nasUsage))
                return null;
            
            
            System.Collections.Hashtable scanSettings = new System.Collections.Hashtable();
            
            scanSettings["nasused"] = nasUsage;
            scanSettings["clientused"] =  clientUsage;
            scanSettings["clientlimit"] =  clientLimit;
            scanSettings["naslimit"] =  nasLimit;
            
            return scanSettings;
        }
        
        private int UpdateNasCount()
        {
            int nasCount = (int)parameters["newCount"];
            // Returns 1 when the synchronisation handler accepts the new count, else 0.
            if(LanveVan.Startup.UserSession.SynchronisationHandler.UpdateClientNasCount(nasCount))
                return 1;
            
            return 0;
        }
        
        private int SetServerForNas()
        {
            string nasRoot = (string)parameters["nasroot"];
            string server = (string)parameters["server"];
            
            // The setting key is built from the NAS root, so root "share" is stored under
            // "UNC-share".
            LanveVan.Startup.UserSession.MetadataHandler.UpdateSetting( string.Format("UNC-{0}" , nasRoot), server);

            return 1;
        }
        
        private object GetServerForNas()
        {
            string nasRoot = (string)parameters["nasroot"];
            // Reads the value SetServerForNas wrote under the same "UNC-" key and turns a null
            // result into an empty string.
            return (LanveVan.Startup.UserSession.MetadataHandler.RetrieveSettingValue( string.Format("UNC-{0}" , nasRoot))) ?? "";
        }
    }
}
