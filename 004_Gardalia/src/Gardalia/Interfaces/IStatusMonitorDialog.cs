using Gardalia.Delegates;
using System;
using System.Collections.Generic;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface to show status details on the status screen.
    public interface IStatusMonitorDialog : IDialog, IDisposable
    {
        // Summary:
        //     Gets or sets a value indicating whether the synchronisation process is
        //     online.
        //
        // Value:
        //     true if [sync online]; otherwise, false.
        bool SyncOnline { get; set; }

        //
        // Summary:
        //     Gets or sets a value indicating whether LAN transfers are online.
        bool LanTransferOnline { get; set; }

        // Summary:
        //     Gets or sets a value indicating whether the download process is online.
        //
        // Value:
        //     true if [downloads online]; otherwise, false.
        bool DownloadsOnline { get; set; }

        // Summary:
        //     Gets or sets a value indicating whether the upload process is online.
        //
        // Value:
        //     true if [uploads online]; otherwise, false.
        bool UploadsOnline { get; set; }

        // Summary:
        //     Gets or sets a value indicating whether the backup upload process is online.
        //
        // Value:
        //     true if [backup uploads online]; otherwise, false.
        bool BackupUploadsOnline { get; set; }

        // Summary:
        //     Gets or sets a value indicating whether the download process is paused.
        //
        // Value:
        //     true if [downloads paused]; otherwise, false.
        bool DownloadsPaused { get; set; }

        // Summary:
        //     Gets or sets a value indicating whether the upload process is paused.
        //
        // Value:
        //     true if [uploads paused]; otherwise, false.
        bool UploadsPaused { get; set; }

        // Summary:
        //     Gets or sets a value indicating whether the backup upload process is paused.
        //
        // Value:
        //     true if [backup uploads paused]; otherwise, false.
        bool BackupUploadsPaused { get; set; }

        //
        // Summary:
        //     Gets or sets a value indicating whether the LAN transfer process is paused.
        bool LanTransfersPaused { get; set; }

        // Summary:
        //     Gets or sets the title.
        //
        // Value:
        //     The title.
        string Title { get; set; }
        

        // Summary:
        //     Occurs when [get general synchronisation state].
        event GetGeneralSyncState GetGeneralSyncState;

        // Summary:
        //     Occurs when [get last briefcase operations].
        event GetLastOperationsDelegate GetLastBriefcaseOperations;

        // Summary:
        //     Occurs when [get last backup operations].
        event GetLastOperationsDelegate GetLastBackupOperations;

        // Summary:
        //     Occurs when [get top upload objects].
        event GetTopTransferObjectsDelegate GetTopUploadObjects;

        // Summary:
        //     Occurs when [get top download objects].
        event GetTopTransferObjectsDelegate GetTopDownloadObjects;

        // Summary:
        //     Occurs when [get top backup upload objects].
        event GetTopTransferObjectsDelegate GetTopBackupUploadObjects;

        //
        // Summary:
        //     Gets the list of LAN transfers.
        event GetTopTransferObjectsDelegate GetTopLanDownloads;

        //
        // Summary:
        //     Gets the synchronisation scan details.
        event GetScanDetailsDelegate GetScanDetails;

        //
        // Summary:
        //     Gets the length of the hashing queue for backups only.
        event GetQueueSizeDelegate GetBackupHashQueueSize;

        // Summary:
        //     Occurs when [pause uploads].
        event EventHandler PauseUploads;

        // Summary:
        //     Occurs when [pause backup uploads].
        event EventHandler PauseBackupUploads;

        // Summary:
        //     Occurs when [pause downloads].
        event EventHandler PauseDownloads;

        //
        // Summary:
        //     Occurs when [pause LAN transfers].
        event EventHandler PauseLanTransfers;

        //
        // Summary:
        //     Occurs when [defer upload of current backup item].
        event EventHandler DeferBackupUpload;

        //
        // Summary:
        //     Occurs when [cancel upload of current backup item].
        event EventHandler CancelBackupUpload;

        // Summary:
        //     Occurs when [defer upload of current briefcase item].
        event EventHandler DeferBriefcaseUpload;
        // Summary:
        //     Occurs when [cancel upload of current briefcase item].
        event EventHandler CancelBriefcaseUpload;

        // Summary:
        //     Occurs when [defer download of current briefcase item].
        event EventHandler DeferBriefcaseDownload;
        // Summary:
        //     Occurs when [cancel download of current briefcase item].
        event EventHandler CancelBriefcaseDownload;

        // Summary:
        //     Occurs when [perform scan].
        event EventHandler PerformScan;

        // Summary:
        //     Occurs when [get briefcase and lan download position].
        event GetTransferQueuePositionDelegate GetBriefcaseDownloadPosition;

        // Summary:
        //     Occurs when [get briefcase and LAN upload position].
        event GetTransferQueuePositionDelegate GetBriefcaseUploadPosition;

        // Summary:
        //     Occurs when [get backup upload position].
        event GetTransferQueuePositionDelegate GetBackupUploadPosition;

        // Summary:
        //     Sets the current download.
        //
        // Parameters:
        //   download:
        //     The download.
        //
        //   itemcount:
        //     The itemcount.
        void SetCurrentDownload(IDataTransferObject download, int itemcount);

        // Summary:
        //     Sets the current upload.
        //
        // Parameters:
        //   upload:
        //     The upload.
        //
        //   itemcount:
        //     The itemcount.
        void SetCurrentUpload(IDataTransferObject upload, int itemcount);

        // Summary:
        //     Called when an item is added to the Backup Upload Queue
        //
        // Parameters:
        //   transfer:
        void ItemAddedToBackupUploadQueue(IDataTransferObject transfer, int index);

        // Summary:
        //     Called when an item is added to the Briefcase Upload Queue
        //
        // Parameters:
        //   transfer:
        void ItemAddedToBriefcaseUploadQueue(IDataTransferObject transfer, int index);

        /// <summary>
        /// index is the position of the item in the briefcase download queue.
        /// </summary>
        void ItemAddedToBriefcaseDownloadQueue(IDataTransferObject transfer, int index);

        // Summary:
        //     Sets the current backup upload.
        //
        // Parameters:
        //   upload:
        //     The upload.
        //
        //   itemcount:
        //     The itemcount.
        void SetCurrentBackupUpload(IDataTransferObject upload, int itemcount);

        // Summary:
        //     Sets the current hashing file.
        //
        // Parameters:
        //   filename:
        //     The filename.
        void SetLargeHashingFile(string filename, bool backup);
        /// <summary>
        /// Small-file form of SetLargeHashingFile; backup selects the backup pane.
        /// </summary>
        void SetSmallHashingFile(string filename, bool backup);

        // Summary:
        //     Sets the current hashing progress.
        //
        // Parameters:
        //   filename:
        //
        //   percent:
        //
        //   currentsize:
        //
        //   totalsize:
        void SetLargeHashingProgress(string filename, int percent, long currentsize, long totalsize, bool backup);
        /// <summary>
        /// Small-file form of SetLargeHashingProgress; percent is currentsize over totalsize, for
        /// example 25 for 256 of 1024 bytes.
        /// </summary>
        void SetSmallHashingProgress(string filename, int percent, long currentsize, long totalsize, bool backup);

        // Summary:
        //     Sets the P2P download.
        //
        // Parameters:
        //   download:
        //
        //   itemcount:
        void SetP2PDownload(IDataTransferObject download, int itemcount);

        // Summary:
        //     Sets the P2P upload.
        //
        // Parameters:
        //   upload:
        void SetP2PUpload(IDataTransferObject upload);

        //
        // Summary:
        //     Notifies the UI that the backup upload queue size has changed.
        //
        // Parameters:
        //   ItemCount:
        void BackupUploadQueueCountChanged(int ItemCount, long TotalTransfered, long TotalSize);

        // Summary:
        //     Occurs when [get backup upload queue item at].
        event Func<int, object> GetBackupUploadQueueItemAt;

        //
        // Summary:
        //     Notifies the UI that the briefcase upload queue size has changed.
        //
        // Parameters:
        //   ItemCount:
        void BriefcaseUploadQueueCountChanged(int ItemCount, long TotalTransfered, long TotalSize);
        /// <summary>
        /// Fetches the briefcase upload item at an index for the UI list.
        /// </summary>
        event Func<int, object> GetBriefcaseUploadQueueItemAt;

        //
        // Summary:
        //     Notifies the UI that the briefcase download queue size has changed.
        //
        // Parameters:
        //   ItemCount:
        void BriefcaseDownloadQueueCountChanged(int ItemCount, long TotalTransfered, long TotalSize);
        /// <summary>
        /// Fetches the briefcase download item at an index for the UI list.
        /// </summary>
        event Func<int, object> GetBriefcaseDownloadQueueItemAt;

        //
        // Summary:
        //     Notifies the UI that the LAN transfer queue size has changed.
        //
        // Parameters:
        //   ItemCount:
        void LanTransferQueueCountChanged(int ItemCount);
        /// <summary>
        /// Fetches the LAN transfer item at an index for the UI list.
        /// </summary>
        event Func<int, object> GetLanTransferQueueItemAt;
    }
}
