using Gardalia.Objects;
using System.Collections.Generic;

namespace Gardalia.Interfaces
{
    //
    // Summary:
    //     Interface to define a synchronisation handler instance.
    public interface ISynchronisationHandler : IRunnable
    {
        // Summary:
        //     Sends metadata and file stream to the relevant queue for hashing
        //
        // Parameters:
        //   fileData:
        //     The file data object.
        //
        void HashSet(GardaliaFileData fileData);

        // Summary:
        //     Queues for download.
        //
        // Parameters:
        //   fileData:
        //     The file data.
        void QueueForDownload(GardaliaFileData fileData);

        // Summary:
        //     Polls the download queue for outstanding downloads.
        //
        // Parameters:
        //   fileData:
        //
        //   download:
        //
        // Returns:
        //     true if queued.
        bool QueueForDownloadNext(GardaliaFileData fileData, out IDataTransferObject download);

        /// <summary>
        /// upload is meaningful only when this returns true.
        /// </summary>
        bool QueueForUploadNext(GardaliaFileData fileData, out IDataTransferObject upload);

        // Summary:
        //     Queues the log object for upload.
        //
        // Parameters:
        //   log:
        //
        //   logpath:
        void QueueLogObject(LogDetails log, string logpath);

        // Summary:
        //     Creates a new stack item for the specified local item
        //
        // Parameters:
        //   fileData:
        //
        //   type:
        void AddEntryToStack(GardaliaFileData fileData, ChangeType type);

        /// <summary>
        /// Pauses the P2P queue; returns true if paused.
        /// </summary>
        bool PauseP2PQueue();

        // Summary:
        //     Pauses the Backup Upload Queue.
        //
        // Returns:
        //     true if paused.
        bool PauseBackupUploadQueue();

        // Summary:
        //     Pauses the briefcase upload queue.
        //
        // Returns:
        //     true if paused.
        bool PauseUploadQueue();

        // Summary:
        //     Pauses the briefcase download queue.
        //
        // Returns:
        //     true if paused.
        bool PauseDownloadQueue();

        /// <summary>
        /// pause true pauses and false resumes; returns the resulting state.
        /// </summary>
        bool PauseBackupCommsQueue(bool pause);
        /// <summary>
        /// Same for the general comms queue.
        /// </summary>
        bool PauseCommsQueue(bool pause);
        /// <summary>
        /// Flushes pending items from the backup comms queue.
        /// </summary>
        void FlushBackupCommsQueue();

        // Summary:
        //     Aborts the hash for the specified file.
        //
        // Parameters:
        //   id:
        //
        //   path:
        void AbortHash(string id, string path);

        // Summary:
        //     Aborts the upload for the specified path.
        //
        // Parameters:
        //   path:
        void AbortUploadByPath(string path, bool fromFilesystem);

        /// <summary>
        /// Aborts the transfer of the id and path in either direction.
        /// </summary>
        void AbortTransfer(string id, string path, bool fromFilesystem);

        // Summary:
        //     Aborts the specified upload.
        void AbortUpload(string id, bool fromFilesystem);
        // Summary:
        //     Aborts the specified download.
        //
        // Parameters:
        //   id:
        //     The identifier.
        //
        //   remove:
        //     if set to <c>true</c> [remove].
        //
        //   fromFilesystem:
        void AbortDownload(string id, bool remove, bool fromFilesystem);

        /// <summary>
        /// size lets the decision depend on how large the download is.
        /// </summary>
        bool ShouldDownloadFile(GardaliaFileData fileData, long size);

        // Summary:
        //     Gets or sets a value indicating whether [maintenance mode].
        //
        // Value:
        //     <c>true</c> if [maintenance mode]; otherwise, <c>false</c>.
        bool MaintenanceMode { get; set; }

        // Summary:
        //     Gets or sets a value indicating whether [items to sync].
        //
        // Value:
        //     <c>true</c> if [items to sync]; otherwise, <c>false</c>.
        bool ItemsToDownSync { get; set; }

        // Summary:
        //     Gets a value indicating whether [items to up sync].
        //
        // Value:
        //     <c>true</c> if [items to up sync]; otherwise, <c>false</c>.
        bool ItemsToUpSync { get; }

        // Summary:
        //     Gets total queue size for DownloadQueue.
        //
        // Value:
        //     The download queue size.
        int DownloadQueueSize { get; }

        // Summary:
        //     Gets a value indicating whether the DownloadRuntime is currently running
        //     or paused
        //
        // Value:
        //     <c>true</c> if [downloads online]; otherwise, <c>false</c>.
        bool DownloadsOnline { get; }

        //
        // Summary:
        //     Gets a value indicating whether [Integrity Check in process].
        //
        // Value:
        //     <c>true</c> if [Integrity Check in process]; otherwise, <c>false</c>.
        bool IntegrityCheckInProcess { get; }

        // Summary:
        //     Gets total queue size for UploadQueue.
        //
        // Value:
        //     The upload queue size.
        int UploadQueueSize { get; }

        // Summary:
        //     Gets a value indicating whether the UploadRuntime is currently running
        //     or paused
        //
        // Value:
        //     <c>true</c> if [uploads online]; otherwise, <c>false</c>.
        bool UploadsOnline { get; }

        /// <summary>
        /// Number of items in the backup upload queue.
        /// </summary>
        int BackupUploadQueueSize { get; }

        /// <summary>
        /// True while the backup upload runtime is running.
        /// </summary>
        bool BackupUploadsOnline { get; }

        // Summary:
        //     Gets a value indicating whether the Communication Queue is currently
        //     running or paused
        //
        // Value:
        //     <c>true</c> if comms queue is online; otherwise, <c>false</c>.
        bool CommsQueueOnline { get; }

        /// <summary>
        /// True while the backup comms queue is running.
        /// </summary>
        bool BackupCommsQueueOnline { get; }

        /// <summary>
        /// True while backup is paused.
        /// </summary>
        bool IsBackupPaused { get; }
        /// <summary>
        /// Fetches the server configuration.
        /// </summary>
        void RetrieveServerConfig();

        /// <summary>
        /// Download in progress, if any.
        /// </summary>
        IDataTransferObject CurrentDownload { get; }

        /// <summary>
        /// Briefcase upload in progress, if any.
        /// </summary>
        IDataTransferObject CurrentUpload { get; }

        /// <summary>
        /// Backup upload in progress, if any.
        /// </summary>
        IDataTransferObject CurrentBackupUpload { get; }

        /// <summary>
        /// Overall sync state; the next two split it into backup and briefcase.
        /// </summary>
        SyncState SyncStatus { get; }

        /// <summary>
        /// Sync state for backup.
        /// </summary>
        SyncState SyncStatusBackup { get; }

        /// <summary>
        /// Sync state for briefcase.
        /// </summary>
        SyncState SyncStatusBriefcase { get; }

        /// <summary>
        /// True while sync uploads are paused.
        /// </summary>
        bool IsSyncUploadsPaused { get; }

        /// <summary>
        /// samplecount gives how many samples were averaged.
        /// </summary>
        double AverageUploadSpeedBytes(out int samplecount);

        /// <summary>
        /// Average backup upload speed in bytes; samplecount as above.
        /// </summary>
        double AverageBackupUploadSpeedBytes(out int samplecount);

        /// <summary>
        /// Average download speed in bytes; samplecount as above.
        /// </summary>
        double AverageDownloadSpeedBytes(out int samplecount);

        /// <summary>
        /// True while sync downloads are paused.
        /// </summary>
        bool IsSyncDownloadsPaused { get; }

        /// <summary>
        /// Large file being hashed for backup.
        /// </summary>
        HashItemInfo CurrentBackupLargeHashItem { get; }

        /// <summary>
        /// Small file being hashed for backup.
        /// </summary>
        HashItemInfo CurrentBackupSmallHashItem { get; }

        /// <summary>
        /// Reorders the queues by priority.
        /// </summary>
        void RePrioritize();

        /// <summary>
        /// Applies the bandwidth settings.
        /// </summary>
        void UpdateBandwidth();

        /// <summary>
        /// Pauses all transfers; ResumeTransfers restarts them.
        /// </summary>
        void PauseTransfers();

        /// <summary>
        /// Resumes transfers paused by PauseTransfers.
        /// </summary>
        void ResumeTransfers();

        /// <summary>
        /// Removes the requeued items and returns them, to be handed back through AddRequeuedItems.
        /// </summary>
        object[] MoveRequeuedItems();

        /// <summary>
        /// Puts back items taken by MoveRequeuedItems.
        /// </summary>
        void AddRequeuedItems(object[] items);

        /// <summary>
        /// closeOnExit closes the dialog when the check ends.
        /// </summary>
        bool RunIntegrityCheck(IIntegrityCheckDialog checkDialog, bool closeOnExit);

        /// <summary>
        /// Returns the address book.
        /// </summary>
        List<AddressBookEntry> GetAddressBook();

        /// <summary>
        /// Returns share details for the files.
        /// </summary>
        ShareDetails[] GetExistingShareInfo(SharedFile[] files);

        /// <summary>
        /// The out values count only when this returns true.
        /// </summary>
        bool GetBusinessShareDetails(GardaliaFileData fileData, out ShareDetails share, out List<Account> shareAccounts);

        /// <summary>
        /// Removes shares from the files; returns success.
        /// </summary>
        bool RemoveShare(GardaliaFileData[] files);

        /// <summary>
        /// storeAddresses saves the addresses for later use.
        /// </summary>
        SharedFile[] ShareFile(GardaliaFileData[] files, ShareType type, string[] addresses, string personalmessage, bool storeAddresses);

        // Summary:
        //     Assigns the status events.
        //
        // Parameters:
        //   statusMonitor:
        void AssignStatusEvents(IStatusMonitorDialog statusMonitor);

        //
        // Summary:
        //     Removes the status events.
        void RemoveStatusEvents(IStatusMonitorDialog statusMonitor);

        // Summary:
        //     Resolves the specified conflicts.
        //
        // Parameters:
        //   conflicts:
        void ResolveConflicts(List<Conflict> conflicts);

        // Summary:
        //     Updates the P2P connections.
        void UpdateP2P();
        
        /// <summary>
        /// Replaces the excluded peer list.
        /// </summary>
        void SetExcludedPeers(List<string> peers);

        /// <summary>
        /// Returns the known peers.
        /// </summary>
        PeerInfo[] GetPeerList();

        /// <summary>
        /// excluded true excludes the peer named by clientIdent.
        /// </summary>
        void ChangePeerEnabledState(string clientIdent, bool excluded);

        /// <summary>
        /// Returns the linked accounts.
        /// </summary>
        LinkedAccount[] GetLinkedAccounts();

        /// <summary>
        /// Runs presync and reports progress to the panel.
        /// </summary>
        void StartPreSync(IPreSyncPanel presyncpanel);

        /// <summary>
        /// Signals that the full backup scan has finished.
        /// </summary>
        void FullBackupScanComplete();

        /// <summary>
        /// The out values count only when this returns true.
        /// </summary>
        bool CreateBusinessShare(GardaliaFileData toShare, string sharename, ShareType sharetype, List<AddressBookEntry> users, string message, out ShareDetails newshare, out List<Account> newusers);

        /// <summary>
        /// Down-syncs the tree under the file id.
        /// </summary>
        bool DownSyncTree(string fileid);

        /// <summary>
        /// Brings every queue online.
        /// </summary>
        void ForceQueuesOnline();

        /// <summary>
        /// Updates which queues run.
        /// </summary>
        void UpdateRunningQueues();

        /// <summary>
        /// Returns the comments on a file.
        /// </summary>
        FileComment[] RetrieveFileComments(GardaliaFileData file);

        /// <summary>
        /// newComment counts only when this returns true.
        /// </summary>
        bool AddFileComment(GardaliaFileData fileData, string comment, out FileComment newComment);

        /// <summary>
        /// Removes a comment by id; returns success.
        /// </summary>
        bool RemoveFileComment(GardaliaFileData fileData, int commentId);

        /// <summary>
        /// Queues a new snapshot.
        /// </summary>
        void QueueNewSnapshot();

        /// <summary>
        /// Reports the NAS count; returns success.
        /// </summary>
        bool UpdateClientNasCount(int nasCount);

        /// <summary>
        /// The out values count only when this returns true.
        /// </summary>
        bool RetrieveAccountSettings(out AccountSettings accountSettings, out DeviceCount deviceCount);

        /// <summary>
        /// position and size are in bytes.
        /// </summary>
        void GetBackupUploadPosition(out long position, out long size);

        /// <summary>
        /// position and size are in bytes.
        /// </summary>
        void GetBriefcaseUploadPosition(out long position, out long size);

        /// <summary>
        /// Updates the P2P username.
        /// </summary>
        void UpdateP2PUsername(string username);

        /// <summary>
        /// Returns the backup exclusions.
        /// </summary>
        List<BackupExclusion> GetBackupExclusions();

        /// <summary>
        /// Returns the billing details.
        /// </summary>
        BillingDetailsWrapper GetBillingDetails();
    }
}
