/*
 * Event signatures for the sync queues. The communication, transfer and peer-to-peer queues report
 * the item being processed and count changes. Finished down-sync and transfer runs report an error
 * flag and the last sync object. Requeue and prioritisation steps, items entering or leaving a
 * data transfer queue, and hash start, progress and end are reported too.
 */
using MD5;
using Gardalia.Synchronisation.Filters;
using Gardalia.Objects;
using Gardalia.Synchronisation.Queues;
using Gardalia.SocketClient;

namespace Gardalia.Synchronisation.Queues
{
	public delegate void SyncingItemEvent(CommunicationQueue sender, ICommunicationObject commobject);
	public delegate void CommsQueueCountChangedEvent(CommunicationQueue sender);
	public delegate void FinishedDownSyncEvent(bool witherrors, SyncObject lastSyncMsg);
	/// <summary>
	/// Totals are long, so running sizes past the int range still fit.
	/// </summary>
	public delegate void TransferQueueCountChangedEvent(int ItemCount, long TotalTransfered, long TotalSize);
	public delegate void P2PQueueCountChangedEvent(int ItemCount);
	public delegate void SyncingTransferItemEvent(TransferQueue sender, ICommunicationObject commobject);
	public delegate void FinishedTransfersEvent(bool haserrors, SyncObject lastSyncMsg);
	public delegate void PreProcessReQueuedItemsEvent(int requeuedcount);
	public delegate void PrioritizeCompleteEvent();
	public delegate void SyncingLanTransferItemEvent(P2PTransferQueue sender, ICommunicationObject commobject);

	public delegate void DataTransferItemAddedToQueueEvent(IDataTransferObject obj, int index);
	public delegate void DataTransferItemRemovedFromQueueEvent(IDataTransferObject obj);

	public delegate void BeginHashEvent(SizeHandler size, string path);
	public delegate void EndHashEvent(SizeHandler size, string path);
	public delegate void HashProgressChangedEvent(SizeHandler size, string filepath, int percent, long currentsize, long totalsize);
}
