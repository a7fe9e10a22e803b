/*
 * Implements the status monitor interface without any window, turning transfer and sync status
 * into calls for the Mac front end. For briefcase downloads, briefcase uploads and backup uploads,
 * a SetCurrent method swaps which transfer object it listens to. Their progress and finished
 * handlers build a status line and pass it to Facade. LAN transfers follow the same pattern but
 * build each message through ResponseHandler's start, set-argument and execute sequence.
 * Timer_Tick pulls sync state, history and scan details from subscribers of the Get events and
 * pushes them to Facade, while GetDisplayBytes and the date helpers format sizes and timestamps
 * for the displayed text.
 */
using System;
using Gardalia.Interfaces;
using Gardalia.SocketClient;
using Gardalia.Mac;

namespace MacClient.UI
{
    public class StatusMonitorDialog : IStatusMonitorDialog
    {
        #region Constructors
        
        public StatusMonitorDialog()
        {
        }
        
        #endregion
        #region Private Fields
        /// <summary>
        /// Each of these four fields holds the transfer whose events are currently wired to this
        /// class, so the next SetCurrent call can detach them; null means nothing is attached.
        /// </summary>
        private IDataTransferObject _currentDownload = null;
        private IDataTransferObject _currentUpload = null;
        private IDataTransferObject _currentBackupUpload = null;
        private IDataTransferObject _currentLanTransferDownload = null;
        /// <summary>
        /// Unit formats indexed by how many times GetDisplayBytes divided by 1024: bytes and KB
        /// print as whole numbers, MB and above with two decimals.
        /// </summary>
        string[] _format =  {"{0:###,##0} bytes", "{0:###,##0} KB", "{0:###,###,##0.00} MB", 
                                "{0:###,###,##0.00} GB", "{0:###,###,##0.00} TB"
                            };
        #endregion
        #region Public Properties
        public bool SyncOnline { get; set; }
        public bool LanTransferOnline { get; set; }
        public bool DownloadsOnline { get; set; }
        public bool UploadsOnline { get; set; }
        public bool BackupUploadsOnline { get; set; }
        public bool DownloadsPaused { get; set; }
        public bool UploadsPaused { get; set; }
        public bool BackupUploadsPaused { get; set; }
        public bool LanTransfersPaused { get; set; }
        public string Title { get; set; }
        #endregion
        #region Events
        /// <summary>
        /// The sync-state, last-operations, scan and queue-size events act as data sources that
        /// Timer_Tick and UpdateBackupScanDetails invoke directly, which is why those methods check
        /// each one for null first.
        /// </summary>
        public event Gardalia.Delegates.GetGeneralSyncState GetGeneralSyncState;
        public event Gardalia.Delegates.GetLastOperationsDelegate GetLastBriefcaseOperations;
        public event Gardalia.Delegates.GetLastOperationsDelegate GetLastBackupOperations;
        public event Gardalia.Delegates.GetTopTransferObjectsDelegate GetTopUploadObjects;
        public event Gardalia.Delegates.GetTopTransferObjectsDelegate GetTopDownloadObjects;
        public event Gardalia.Delegates.GetTopTransferObjectsDelegate GetTopBackupUploadObjects;
        public event Gardalia.Delegates.GetTopTransferObjectsDelegate GetTopLanDownloads;
        public event Gardalia.Delegates.GetScanDetailsDelegate GetScanDetails;
        public event Gardalia.Delegates.GetQueueSizeDelegate GetBackupHashQueueSize;
        public event EventHandler PauseUploads;
        public event EventHandler PauseBackupUploads;
        public event EventHandler PauseDownloads;
        public event EventHandler PauseLanTransfers;
        public event EventHandler DeferBackupUpload;
        public event EventHandler CancelBackupUpload;
        
        public event EventHandler DeferBriefcaseUpload;
        public event EventHandler CancelBriefcaseUpload;
        
        public event EventHandler DeferBriefcaseDownload;
        public event EventHandler CancelBriefcaseDownload;

        public event EventHandler PerformScan;

        public event Gardalia.Delegates.GetTransferQueuePositionDelegate GetBriefcaseDownloadPosition;
        public event Gardalia.Delegates.GetTransferQueuePositionDelegate GetBriefcaseUploadPosition;
        public event Gardalia.Delegates.GetTransferQueuePositionDelegate GetBackupUploadPosition;
        
        /// <summary>
        /// Index lookups reached through the OnGet methods below; with no subscriber those methods
        /// return null instead of invoking a null delegate.
        /// </summary>
        public event Func<int, object> GetBackupUploadQueueItemAt;
        public event Func<int, object> GetBriefcaseUploadQueueItemAt;
        public event Func<int, object> GetBriefcaseDownloadQueueItemAt;
        public event Func<int, object> GetLanTransferQueueItemAt;
        #endregion
        #region Public Methods
        /// <summary>
        /// Detaches the handlers from the previous download before attaching to the new one, so
        /// only one download feeds progress at a time. Removal with a freshly created delegate
        /// works because delegates compare equal by target and method. A null download leaves the
        /// field null and still calls Facade, with null path and identifier, so the front end is
        /// told no download is active; itemcount is passed through either way.
        /// </summary>
        public void SetCurrentDownload(IDataTransferObject download, int itemcount)
        {
            if (_currentDownload != null)
            {
                _currentDownload.TransferFinished -= new TransferFinishedDelegate(BriefcaseDownloadTransferFinished);
                _currentDownload.ProgressChanged -= new ProgressChangedDelegate(BriefcaseDownloadProgressChanged);
                _currentDownload = null;
            }
            
            string path = null;
            string identifier = null;
            
            if (download != null)
            {
                path = download.Path;
                identifier = download.UniqueIdentifier;
                
                download.ProgressChanged += new ProgressChangedDelegate(BriefcaseDownloadProgressChanged);
                download.TransferFinished += new TransferFinishedDelegate(BriefcaseDownloadTransferFinished);
                
                _currentDownload = download;
            }
            
            Facade.BriefcaseSetDownload(path, identifier, itemcount);
        }
        
        private void BriefcaseDownloadProgressChanged(IDataTransferObject sender)
        {
            string path;
            string identifier;
            int percent;
            string details;
            // The shared helper builds the status text, so briefcase and backup progress messages
            // all use the same format.
            DataTransferObjectGetProgressInfo(sender, out path, out identifier, out percent, out details);
            Facade.BriefcaseDownloadProgressChanged(path, identifier, percent, details);
        }
        
        private void BriefcaseDownloadTransferFinished(IDataTransferObject sender, bool didComplete, TransferFailedReason reason)
        {
            // Handlers unhook themselves when the transfer ends, so a finished transfer sends no
            // further progress even before SetCurrentDownload is called again; removing them a
            // second time there is a no-op.
            sender.TransferFinished -= new TransferFinishedDelegate(BriefcaseDownloadTransferFinished);
            sender.ProgressChanged -= new ProgressChangedDelegate(BriefcaseDownloadProgressChanged);
            
            string path = sender.Path;
            string identifier = sender.UniqueIdentifier;
            // Downloads report TotalSize here, whereas the briefcase upload and backup upload
            // handlers report Size.
            long size = sender.TotalSize;
            
            // The flag and reason travel as ints: didComplete becomes 1 or 0 and reason its
            // underlying enum value.
            Facade.BriefcaseDownloadFinished(path, identifier, size, didComplete ? 1 : 0, (int) reason);
        }
        
        /// <summary>
        /// Same swap-and-notify sequence as SetCurrentDownload, using _currentUpload and the
        /// briefcase upload handlers.
        /// </summary>
        public void SetCurrentUpload(IDataTransferObject upload, int itemcount)
        {
            if (_currentUpload != null)
            {
                _currentUpload.TransferFinished -= new TransferFinishedDelegate(BriefcaseUploadTransferFinished);
                _currentUpload.ProgressChanged -= new ProgressChangedDelegate(BriefcaseUploadProgressChanged);
                _currentUpload = null;
            }
            
            string path = null;
            string identifier = null;
            
            if (upload != null)
            {
                path = upload.Path;
                identifier = upload.UniqueIdentifier;
                
                upload.ProgressChanged += new ProgressChangedDelegate(BriefcaseUploadProgressChanged);
                upload.TransferFinished += new TransferFinishedDelegate(BriefcaseUploadTransferFinished);
                
                _currentUpload = upload;
            }
            
            Facade.BriefcaseSetUpload(path, identifier, itemcount);
        }
        
        private void BriefcaseUploadProgressChanged(IDataTransferObject sender)
        {
           string path;
           string identifier;
           int percent;
           string details;
           DataTransferObjectGetProgressInfo(sender, out path, out identifier, out percent, out details);
           Facade.BriefcaseUploadProgressChanged(path, identifier, percent, details);
        }
        
        private void BriefcaseUploadTransferFinished(IDataTransferObject sender, bool didComplete, TransferFailedReason reason)
        {
            sender.TransferFinished -= new TransferFinishedDelegate(BriefcaseUploadTransferFinished);
            sender.ProgressChanged -= new ProgressChangedDelegate(BriefcaseUploadProgressChanged);
            
            string path = sender.Path;
            string identifier = sender.UniqueIdentifier;
            long size = sender.Size;
            
            Facade.BriefcaseUploadFinished(path, identifier, size, didComplete ? 1 : 0, (int) reason);
        }
        
        /// <summary>
        /// Queue additions send nothing to the front end; queue changes reach it through the
        /// QueueCountChanged methods instead.
        /// </summary>
        public void ItemAddedToBackupUploadQueue(IDataTransferObject transfer, int index)
        {
            
        }
        public void ItemAddedToBriefcaseUploadQueue(IDataTransferObject transfer, int index)
        {
            
        }
        public void ItemAddedToBriefcaseDownloadQueue(IDataTransferObject transfer, int index)
        {
            
        }
        
        /// <summary>
        /// Same swap-and-notify sequence as SetCurrentDownload, applied to _currentBackupUpload and
        /// the backup handlers.
        /// </summary>
        public void SetCurrentBackupUpload(IDataTransferObject backup, int itemcount)
        {
            if (_currentBackupUpload != null)
            {
                _currentBackupUpload.TransferFinished -= new TransferFinishedDelegate(BackupUploadTransferFinished);
                _currentBackupUpload.ProgressChanged -= new ProgressChangedDelegate(BackupUploadProgressChanged);
                _currentBackupUpload = null;
            }
            
            string path = null;
            string identifier = null;
            
            if (backup != null)
            {
                path = backup.Path;
                identifier = backup.UniqueIdentifier;
                
                backup.ProgressChanged += new ProgressChangedDelegate(BackupUploadProgressChanged);
                backup.TransferFinished += new TransferFinishedDelegate(BackupUploadTransferFinished);
                
                _currentBackupUpload = backup;
            }
            
            Facade.BackupSetUpload(path, identifier, itemcount);
        }
        
        private void BackupUploadProgressChanged(IDataTransferObject sender)
        {
            string path;
            string identifier;
            int percent;
            string details;
            DataTransferObjectGetProgressInfo(sender, out path, out identifier, out percent, out details);
            Facade.BackupUploadProgressChanged(path, identifier, percent, details);
        }
        
        private void BackupUploadTransferFinished(IDataTransferObject sender, bool didComplete, TransferFailedReason reason)
        {
            sender.TransferFinished -= new TransferFinishedDelegate(BackupUploadTransferFinished);
            sender.ProgressChanged -= new ProgressChangedDelegate(BackupUploadProgressChanged);
            
            string path = sender.Path;
            string identifier = sender.UniqueIdentifier;
            long size = sender.Size;
            
            Facade.BackupUploadFinished(path, identifier, size, didComplete ? 1 : 0, (int) reason);
        }
        
        /// <summary>
        /// Hashing notifications are accepted but produce no message for the front end.
        /// </summary>
        public void SetLargeHashingFile(string filename, bool backup)
        {
        }
        public void SetSmallHashingFile(string filename, bool backup)
        {
        }
        public void SetLargeHashingProgress(string filename, int percent, long currentsize, long totalsize, bool backup)
        {
        }
        public void SetSmallHashingProgress(string filename, int percent, long currentsize, long totalsize, bool backup)
        {
        }
        
        /// <summary>
        /// Builds an eSetCurrentLanTransferDownload message argument by argument, then executes it.
        /// Filename and identifier are added only for a non-null download, so a null download sends
        /// just the count. The new download's handlers are attached after the message has been
        /// executed, so the front end receives the set-current message before any progress for that
        /// transfer.
        /// </summary>
        public void SetP2PDownload(IDataTransferObject download, int itemcount)
        {
            if (_currentLanTransferDownload != null)
            {
                _currentLanTransferDownload.TransferFinished -= new TransferFinishedDelegate(lanTransferDownload_TransferFinished);
                _currentLanTransferDownload.ProgressChanged -= new ProgressChangedDelegate(lanTransfer_ProgressChanged);
                _currentLanTransferDownload = null;
            }
            
            ResponseHandler.ResponseStart(ResponseType.eSetCurrentLanTransferDownload, 0);
            ResponseHandler.ResponseSetIntArgument("count", itemcount);
            if(download == null)
            {
                _currentLanTransferDownload = null;
            }
            else
            {
                ResponseHandler.ResponseSetArgument("filename", download.Path);
                ResponseHandler.ResponseSetArgument("identifier", download.UniqueIdentifier);
            }
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
            
            if(download != null)
            {
                download.ProgressChanged += new ProgressChangedDelegate(lanTransfer_ProgressChanged);
                download.TransferFinished += new TransferFinishedDelegate(lanTransferDownload_TransferFinished);
                
                _currentLanTransferDownload = download;
            }
        }
        
        /// <summary>
        /// Sends the finished message before unhooking the handlers, the reverse of the briefcase
        /// and backup handlers; size comes from Size, and didcomplete and reason are sent as ints.
        /// </summary>
        private void lanTransferDownload_TransferFinished(IDataTransferObject sender, bool didcomplete, TransferFailedReason reason)
        {
            ResponseHandler.ResponseStart(ResponseType.eLanTransferDownloadTransferFinished, 0);
            ResponseHandler.ResponseSetArgument("filename", sender.Path);
            ResponseHandler.ResponseSetArgument("identifier", sender.UniqueIdentifier);
            ResponseHandler.ResponseSetLongArgument("size", sender.Size);
            ResponseHandler.ResponseSetIntArgument("didcomplete", didcomplete ? 1 : 0);
            ResponseHandler.ResponseSetIntArgument("reason", (int) reason);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
            
            sender.TransferFinished -= new TransferFinishedDelegate(lanTransferDownload_TransferFinished);
            sender.ProgressChanged -= new ProgressChangedDelegate(lanTransfer_ProgressChanged);
        }

        /// <summary>
        /// Builds the same text as DataTransferObjectGetProgressInfo, inline; the percent goes out
        /// both as its own long argument and inside the status text.
        /// </summary>
        private void lanTransfer_ProgressChanged(IDataTransferObject sender)
        {
            ResponseHandler.ResponseStart(ResponseType.eLanTransferDownloadProgressChanged, 0);
            ResponseHandler.ResponseSetLongArgument("percent", sender.PercentComplete);
            ResponseHandler.ResponseSetArgument("filename", sender.Path);
            ResponseHandler.ResponseSetArgument("identifier", sender.UniqueIdentifier);
            
            string detail;
            // Without a positive total, or with a negative rate, only the position is shown, e.g.
            // 1572864 bytes gives "1.50 MB".
            if (sender.TotalSize > 0 && sender.CurrentBps >= 0)
            {
                // Argument order differs from placeholder order: {2} is the rate in KB/s
                // (CurrentBps divided by 1024) and {3} is the percent. For position 1572864, total
                // 3145728, rate 2048 and 50 percent this yields "1.50 MB / 3.00 MB (50%) at 2.00
                // KB/s".
                detail = String.Format("{0} / {1} ({3}%) at {2:###,###,###,##0.00} KB/s",
                   GetDisplayBytes(sender.CurrentPosition),
                   GetDisplayBytes(sender.TotalSize),
                   ((double)sender.CurrentBps)/(1024),
                   sender.PercentComplete);
            }
            else
            {
                detail = String.Format("{0}",
                   GetDisplayBytes(sender.CurrentPosition));
            }
            
            ResponseHandler.ResponseSetArgument("statustext", detail);
            
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
        }

        /// <summary>
        /// Always reports a count of 1. No field remembers the upload, so earlier uploads are not
        /// detached here; each upload's handlers are removed only by
        /// lanTransferUpload_TransferFinished.
        /// </summary>
        public void SetP2PUpload(IDataTransferObject upload)
        {
            ResponseHandler.ResponseStart(ResponseType.eSetCurrentLanTransferUpload, 0);
            ResponseHandler.ResponseSetIntArgument("count", 1);
            if(upload != null)
            {
                ResponseHandler.ResponseSetArgument("filename", upload.Path);
                ResponseHandler.ResponseSetArgument("identifier", upload.UniqueIdentifier);
            }
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
            
            if(upload != null)
            {
                upload.ProgressChanged += new ProgressChangedDelegate(lanTransferUpload_ProgressChanged);
                upload.TransferFinished += new TransferFinishedDelegate(lanTransferUpload_TransferFinished);
            }
        }
        
        /// <summary>
        /// Same status text as the LAN download progress handler, sent as an
        /// eLanTransferUploadProgressChanged message.
        /// </summary>
        private void lanTransferUpload_ProgressChanged(IDataTransferObject sender)
        {
            ResponseHandler.ResponseStart(ResponseType.eLanTransferUploadProgressChanged, 0);
            ResponseHandler.ResponseSetLongArgument("percent", sender.PercentComplete);
            ResponseHandler.ResponseSetArgument("filename", sender.Path);
            ResponseHandler.ResponseSetArgument("identifier", sender.UniqueIdentifier);
            
            string detail;
            if (sender.TotalSize > 0 && sender.CurrentBps >= 0)
            {
                detail = String.Format("{0} / {1} ({3}%) at {2:###,###,###,##0.00} KB/s",
                   GetDisplayBytes(sender.CurrentPosition),
                   GetDisplayBytes(sender.TotalSize),
                   ((double)sender.CurrentBps)/(1024),
                   sender.PercentComplete);
            }
            else
            {
                detail = String.Format("{0}",
                   GetDisplayBytes(sender.CurrentPosition));
            }
            
            ResponseHandler.ResponseSetArgument("statustext", detail);
            
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
        }
        
        /// <summary>
        /// Reports completion first, then removes both upload handlers from the sender, the only
        /// place they are removed.
        /// </summary>
        private void lanTransferUpload_TransferFinished(IDataTransferObject sender, bool didcomplete, TransferFailedReason reason)
        {
            ResponseHandler.ResponseStart(ResponseType.eLanTransferUploadTransferFinished, 0);
            ResponseHandler.ResponseSetArgument("filename", sender.Path);
            ResponseHandler.ResponseSetArgument("identifier", sender.UniqueIdentifier);
            ResponseHandler.ResponseSetLongArgument("size", sender.Size);
            ResponseHandler.ResponseSetIntArgument("didcomplete", didcomplete ? 1 : 0);
            ResponseHandler.ResponseSetIntArgument("reason", (int) reason);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
            
            sender.TransferFinished -= new TransferFinishedDelegate(lanTransferUpload_TransferFinished);
            sender.ProgressChanged -= new ProgressChangedDelegate(lanTransferUpload_ProgressChanged);
        }
        
        /// <summary>
        /// Queue totals for this method and the next two pass straight through to Facade unchanged.
        /// </summary>
        public void BackupUploadQueueCountChanged(int ItemCount,long TotalTransfered,long TotalSize)
        {
            Facade.BackupUploadQueueCountChanged(ItemCount, TotalTransfered, TotalSize);
        }
        
        public void BriefcaseUploadQueueCountChanged(int ItemCount,long TotalTransfered,long TotalSize)
        {
            Facade.BriefcaseUploadQueueCountChanged(ItemCount, TotalTransfered, TotalSize);
        }
        
        public void BriefcaseDownloadQueueCountChanged(int ItemCount,long TotalTransfered,long TotalSize)
        {
            Facade.BriefcaseDownloadQueueCountChanged(ItemCount, TotalTransfered, TotalSize);
        }
        
        /// <summary>
        /// LAN queue changes carry only the item count, sent as an eLanTransferQueueUpdate message.
        /// </summary>
        public void LanTransferQueueCountChanged(int ItemCount)
        {
            ResponseHandler.ResponseStart(ResponseType.eLanTransferQueueUpdate, 0);
            ResponseHandler.ResponseSetIntArgument("count", ItemCount);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
        }
        #endregion
        
        #region Interface members and dumbed-down implementation
        
        /// <summary>
        /// Window members do nothing, since there is no window to show, flash or close;
        /// ShowWindowDialog and the dialog result property both always return Cancel.
        /// </summary>
        public event System.ComponentModel.CancelEventHandler Closing;
        public event System.EventHandler Closed;

        public void ShowWindow()
        {
        }

        public GardaliaDialogResult ShowWindowDialog()
        {
            return GardaliaDialogResult.Cancel;
        }

        public void CloseWindow()
        {
        }

        public void FlashWindow()
        {
        }

        public GardaliaDialogResult GardaliaDialogResult
        {
            get { return GardaliaDialogResult.Cancel; }
        }

        public void Dispose()
        {
        }
        
        /// <summary>
        /// Forwards the index to the subscriber and returns its object, or null when nobody
        /// subscribed; the other three OnGet methods follow the same rule for their queues.
        /// </summary>
        public object OnGetBackupUploadQueueItemAt(int index)
        {
            return GetBackupUploadQueueItemAt != null? GetBackupUploadQueueItemAt(index) : null;
        }
        
        public object OnGetBriefcaseUploadQueueItemAt(int index)
        {
            return GetBriefcaseUploadQueueItemAt != null? GetBriefcaseUploadQueueItemAt(index) : null;
        }
        
        public object OnGetBriefcaseDownloadQueueItemAt(int index)
        {
            return GetBriefcaseDownloadQueueItemAt != null? GetBriefcaseDownloadQueueItemAt(index) : null;
        }
        
        public object OnGetLanTransferQueueItemAt(int index)
        {
            return GetLanTransferQueueItemAt != null? GetLanTransferQueueItemAt(index) : null;
        }
        
        #endregion
        
        #region Private Methods
        
        /// <summary>
        /// Collects everything the Facade progress calls need from one transfer object. Details
        /// read "position / total (percent%) at rate KB/s" when TotalSize is positive and
        /// CurrentBps is not negative, otherwise just the formatted position.
        /// </summary>
        private void DataTransferObjectGetProgressInfo(IDataTransferObject sender,
                out string path, out string identifier, out int percent, out string details)
        {
            path = sender.Path;
            identifier = sender.UniqueIdentifier;
            percent = sender.PercentComplete;
            details = sender.TotalSize > 0 && sender.CurrentBps >= 0
                ? String.Format("{0} / {1} ({3}%) at {2:###,###,###,##0.00} KB/s",
                   GetDisplayBytes(sender.CurrentPosition),
                   GetDisplayBytes(sender.TotalSize),
                   ((double)sender.CurrentBps)/(1024),
                   sender.PercentComplete)
                : String.Format("{0}",
                   GetDisplayBytes(sender.CurrentPosition));
        }

        /// <summary>
        /// Divides by 1024 while the value is at least 1024, moving one unit up each time, and
        /// truncates to two decimals at every step by scaling by 100 and casting to long. For 1500
        /// bytes: 100*1500/1024 is 146.48, truncated to 146, giving 1.46, which the whole-number KB
        /// format prints as "1 KB". Negative values and values under 1024 skip the loop and print
        /// in bytes.
        /// </summary>
        private string GetDisplayBytes(long bytes)
        {
            double formatted_bytes = bytes;
            int index = 0;

            while (index < _format.Length && formatted_bytes >= 1024)
            {
                formatted_bytes = (long)((100 * formatted_bytes) / 1024) / (double)100;
                index++;
            }

            return string.Format(_format[index], formatted_bytes);
        }

        /// <summary>
        /// Maps a SyncState to user-facing text; None and any value not listed fall through to the
        /// default empty string.
        /// </summary>
        private string GetStatusDisplayString(SyncState state)
        {
            switch (state)
            {
                case SyncState.None: goto default;

                case SyncState.InSync: return "Your Gardalia is up to date.";
                case SyncState.DownSync: return "Your Gardalia is receiving updates from the server.";
                case SyncState.UpSync: return "Your Gardalia is sending updates to the server.";
                case SyncState.Both: return "Your Gardalia is synchronising with the server.";
                case SyncState.Offline: return "Offline.";
                case SyncState.OfflinePending:
                    return "Offline. Your Gardalia needs to send updates to the server. Please connect to the Internet.";
                default: return "";
            }
        }

        /// <summary>
        /// Polls subscribers and pushes backup status, backup scan details, briefcase status and
        /// overall state to Facade, in that order. Nothing is pulled unless the general-state event
        /// and both last-operations events have subscribers. An exception is logged and ends the
        /// remaining updates for that tick, but TimerTickCompleted sits after the try block, so it
        /// is reached whether the updates ran, failed or were skipped.
        /// </summary>
        public void Timer_Tick()
        {
            try
            {
                if (GetGeneralSyncState != null && GetLastBackupOperations != null && GetLastBriefcaseOperations != null)
                {
                    SyncState backup_state;
                    Int32 backup_lastOnlineState;
                    string[] backup_history = GetLastBackupOperations(out backup_state, out backup_lastOnlineState);
                        
                    // The state goes out both as display text and as its value cast to short, with
                    // the last online state alongside.
                    Facade.BackupSetStatusLabel(GetStatusDisplayString(backup_state),
                        (short) backup_state, backup_lastOnlineState);
                    Facade.BackupSetLastOperations(backup_history, backup_lastOnlineState);
                    
                    UpdateBackupScanDetails();
                    
                    SyncState briefcase_state;
                    Int32 briefcase_lastOnlineState;
                    string[] briefcase_history = GetLastBriefcaseOperations(out briefcase_state, out briefcase_lastOnlineState);
                    
                    Facade.BriefcaseSetStatusLabel(GetStatusDisplayString(briefcase_state),
                        (short) briefcase_state, briefcase_lastOnlineState);
                    Facade.BriefcaseSetLastOperations(briefcase_history, briefcase_lastOnlineState);

                    SyncState general_state = GetGeneralSyncState();
                    Facade.GeneralSetStatusLabel(GetStatusDisplayString(general_state), (short) general_state);
                }
            }
            catch (Exception ex)
            {
                Logging.LogNormal("Status monitor _timer_Tick ex {0}", new object[] { ex.ToString() });
            }
            
            Facade.TimerTickCompleted();
        }
        
        /// <summary>
        /// Runs only when both the scan-details and hash-queue-size events have subscribers. Null
        /// strings become empty strings and missing timestamps become empty text, so Facade
        /// receives no null values from this call.
        /// </summary>
        private void UpdateBackupScanDetails()
        {
            if(GetScanDetails != null && GetBackupHashQueueSize != null)
            {
                string scan_description = null;
                DateTime? last_data_scan = null, last_scan = null;
                string backup_summary = null;

                bool is_scanning = GetScanDetails(out scan_description, out last_data_scan, out last_scan,
                    out backup_summary);
                
                Facade.BackupSetScanDetails(scan_description ?? "",
                    last_data_scan.HasValue? StatusDateWithSuffix(last_data_scan.Value) : "",
                    last_scan.HasValue? StatusDateWithSuffix(last_scan.Value) : "",
                    backup_summary ?? "",
                    GetBackupHashQueueSize());
            }
        }

        /// <summary>
        /// Produces the day with its ordinal suffix, the full month name, the four-digit year and
        /// 24-hour time, e.g. day 22 gives "22nd", followed by the month name, the year, "at" and
        /// HH:mm. Month names follow the current culture.
        /// </summary>
        private static string StatusDateWithSuffix(DateTime dt)
        {
            return string.Format("{1} {0:MMMM} {0:yyyy} at {0:HH}:{0:mm}", dt, AppendDaySuffix(dt.Day));
        }

        /// <summary>
        /// Only 1, 21 and 31 take "st", 2 and 22 take "nd", and 3 and 23 take "rd"; every other
        /// day, including 11, 12 and 13, gets "th".
        /// </summary>
        private static string AppendDaySuffix(int day)
        {
            string suffix = "";
            
            if (day == 1 || day == 21 || day == 31)
            {
                suffix = "st";
            }
            else if (day == 2 || day == 22)
            {
                suffix = "nd";
            }
            else if (day == 3 || day == 23)
            {
                suffix = "rd";
            }
            else
            {
                suffix = "th";
            }

            return day.ToString() + suffix; 
        }
        #endregion
    }
}
