/*
 * Internal side of the sync handler, adding to the public handler and IRunnable. It exposes wait
 * objects for pausing downloads, uploads, backup uploads and peer transfers, two buffer pools, and
 * methods to queue or requeue sync, info, upload, download, transfer and peer-to-peer items. Every
 * method here that takes SyncObjects also carries an isBackup flag. Interval methods let callers
 * increase, set in milliseconds or reset the share, sync and download timers; only the sync
 * interval can also be decreased.
 */
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.P2P;
using System.Collections.Generic;
using Gardalia.Communications;
using System.Net.Sockets;

namespace Gardalia.Synchronisation
{
	public interface ISynchronisationHandlerInternal : ISynchronisationHandler, IRunnable
	{
		IWaitObject DownloadPaused { get; }
		IWaitObject UploadPaused { get; }
		IWaitObject BackupUploadsPaused { get; }
		IWaitObject P2PTransfersPaused { get; }

		/// <summary>
		/// Two pools, so peer-to-peer transfers take buffers apart from the ordinary pool.
		/// </summary>
		BufferPool Bufferpool { get; }
		BufferPool P2Ppool { get; }
		bool HasUploads { get; }
		Dictionary<string, int> PriorityExts { get; set; }

		/// <summary>
		/// This is just a flag to indicate whether we should save the full sync time
		/// </summary>
		bool ShouldCommitSyncTime { get; set; }

		/// <summary>
		/// Returns a raw Socket for the peer, so the caller reads the data stream from it directly.
		/// </summary>
		Socket RequestP2PDataStream(MessageCode code, PeerInfo peer, params ITransmittable[] data);

		P2PResponse SendP2PToAll(MessageCode code, params ITransmittable[] data);
		bool QueueP2PTransfer(SyncObject transferObject, bool isBackup);

		void QueueForHash(GardaliaFileData fileData);

		bool ShouldClearUpload(GardaliaFileData fileData, long size);

		void IncreaseShareInterval();
		void SetShareInterval(double intervalInMilliseconds);
		void ResetShareInterval();

		void IncreaseSyncInterval();
		void DecreaseSyncInterval();
		void SetSyncInterval(double intervalInMilliseconds);
		void ResetSyncInterval();

		void IncreaseDownloadInterval();
		void SetDownloadInterval(double intervalInMilliseconds);
		void ResetDownloadInterval();

		void QueueSyncItemNoChecks(SyncObject syncObject, bool isBackup);
		void QueueSyncItemBatch(SyncObject[] syncObjects, bool isBackup);
		void ReQueueInfoItem(SyncObject syncObject, bool isBackup);
		void QueueInfoItem(SyncObject syncObject, bool next, bool isBackup);
		void ReQueue(SyncObject syncObject, bool isBackup);
		void QueueDownloadSyncItem(SyncObject obj, bool isBackup);
		void ReQueueDownloadSyncItem(SyncObject obj, bool isBackup);
		void QueueUploadSyncItem(SyncObject obj, bool isBackup);
		void QueueUploads(SyncObject[] transferObjects, bool isBackup);
		void ReQueueUploadSyncItem(SyncObject obj, bool isBackup);
		void QueueTransfer(SyncObject transferObject, bool isBackup);
		void ReQueueTransfer(SyncObject transferObject, bool isBackup);
		bool QueueTransferNext(SyncObject transferObject, bool isBackup);
		void QueueSyncItem(SyncObject syncObject, bool next, bool isBackup);
		void QueueDownloads(SyncObject[] transferObjects, bool isBackup);
	}
}
