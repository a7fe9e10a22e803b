/*
 * Runs file and message transfers over one server connection, using a single SocketClient, four
 * lists of SyncObject and one background worker thread. Producers add work through AddItem,
 * AddItemBatch, AddItemNext and ReQueueItem. The worker, created by Start, takes priority items
 * first, then information items, then the main queue, and sends each one through the client. It
 * moves failed, aborted and busy items into a requeue that is merged back and re-sorted only once
 * the other lists are empty. The main queue is ordered by the extension ranks in
 * SynchronisationHandler.PriorityExts, and most list access happens under _syncroot. Stop
 * completes every queued item, clears the lists and closes the client.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Gardalia.Backup.Transfer.V3.Messages;
using Gardalia.Common;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.IPC.V3.Objects;
using Gardalia.IPC.V3.Messages;
using Gardalia.ServerCommander;
using Gardalia.ServerCommander.Objects;
using Gardalia.Fanatic.Messages;
using Gardalia.SocketClient;
using Gardalia.Objects.Security;
using Gardalia.Objects.Extensions;
using Gardalia.Threading;
using Gardalia.Objects.Messages;
using Gardalia.Objects.GUID;
using Gardalia.Objects.Files;
using Gardalia.Synchronisation.Messages;
using Gardalia.Objects.Trees;
using Gardalia.Foregrounder.Objects;
using Gardalia.MetadataHandler.Messages;
using Gardalia.MetadataHandler.Objects;
using Gardalia.Synchronisation.Interfaces;
using Gardalia.Objects.Extensions.Extensions;
using Gardalia.Multithreading;

namespace Gardalia.Synchronisation.Queues
{
    /// <summary>
    /// Class for transfer queue data
    /// </summary>
    public class TransferQueue : IRunnable, IComparer, ILogName, IComparer<SyncObject>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="session">User config information</param>
        /// <param name="encrypt">This is true if you want to encrypt file transfers</param>
        public TransferQueue(IUserSession session, bool encrypt, SyncDirection direction)
        {
            // Turned on by default, so AddItem places new items through GetInsertIndex instead of
            // appending them. A caller can switch it off afterwards to get plain first-in,
            // first-out order.
            ReorderQueue = true;

            _usersession = session;
            // The client is owned by this queue for its whole life and makes a single connect
            // attempt per try. Stop closes it, but the worker can reuse it on later sends.
            _client = new SocketClient.SocketClient(session.Config.ServerAddress, session.Config.ServerPort, session.SystemTools)
                          {
                              EncryptTransfers = session.Config.EncryptTransfers,
                              ConnectAttempts = 1
                          };
            _queuedirection = direction;
            // The Encryption object is attached only when the constructor flag asks for it.
            // EncryptTransfers is copied from config separately, and UpdateBandwidth re-copies it
            // when the config changes.
            if (encrypt) _client.Encryption = new Encryption();
            _client.ProxyType = session.Config.ProxyType;
            // Proxy credentials are copied only when a proxy type is configured, so with
            // ProxyType.None the client's proxy fields keep their defaults.
            if (session.Config.ProxyType != ProxyType.None)
            {
                _client.ProxyPassword = session.Config.ProxyPassword;
                _client.ProxyPort = session.Config.ProxyPort;
                _client.ProxyServer = session.Config.ProxyAddress;
                _client.ProxyUsername = session.Config.ProxyUsername;
            }
            // The client's offline and online notifications are relayed through the private
            // handlers below, which re-raise them as this queue's own events.
            _client.OnEnteringOfflineMode += ClientOnEnteringOfflineMode;
            _client.OnEnteringOnlineMode += ClientOnEnteringOnlineMode;
            _client.DisableOfflineMonitor = true;

            // All four lists start with a capacity of DEFAULT_QUEUE_SIZE. Prioritize later trims
            // the requeue and main queue back toward that size after large batches.
            _queue = new List<SyncObject>(DEFAULT_QUEUE_SIZE);
            _requeue = new List<SyncObject>(DEFAULT_QUEUE_SIZE);
            _priorityqueue = new List<SyncObject>(DEFAULT_QUEUE_SIZE);
            _informationobjects = new List<SyncObject>(DEFAULT_QUEUE_SIZE);

            // The queue subscribes to its own added and removed events before any outside code
            // can, so these handlers run first on every raise. TotalSize is kept solely by these
            // two handlers.
            OnItemAddedToQueue += ItemAddedToQueue;
            OnItemRemovedFromQueue += ItemRemovedFromQueue;

            // These handlers hook and unhook the per-item progress and finished callbacks around
            // each send. They feed TotalTransfered and the speed samples.
            OnBeginSyncingItem += BeginSyncingItem;
            OnEndSyncingItem += EndSyncingItem;
        }


        /// <summary>
        /// The subscription is forwarded directly to the socket client, so handlers are stored and
        /// raised there, not in this class.
        /// </summary>
        public event AuthenticationRequiredEvent OnAuthenticationRequired
        {
            add
            {
                _client.OnAuthenticationRequired += value;
            }
            remove
            {
                _client.OnAuthenticationRequired -= value;
            }
        }

        /// <summary>
        /// Forwarded to the socket client in the same way as OnAuthenticationRequired.
        /// </summary>
        public event AuthenticationFailEvent OnAuthenticationFail
        {
            add
            {
                _client.OnAuthenticationFail += value;
            }
            remove
            {
                _client.OnAuthenticationFail -= value;
            }
        }

        /// <summary>
        /// Begin is raised by the worker just before a send. End is raised after it, but only when
        /// Begin was raised for that item, so each hook is matched by an unhook.
        /// </summary>
        public event SyncingTransferItemEvent OnBeginSyncingItem;
        public event SyncingTransferItemEvent OnEndSyncingItem;
        /// <summary>
        /// Raised with the current ItemCount, TotalTransfered and TotalSize whenever items are
        /// added, removed or finished.
        /// </summary>
        public event TransferQueueCountChangedEvent OnQueueCountChanged;
        public event EnteringOfflineModeEvent OnEnteringOfflineMode;
        public event EnteringOnlineModeEvent OnEnteringOnlineMode;
        public event Action<bool> OnComplete;


        /// <summary>
        /// Raised by the worker with the error flag and the last processed item at the end of any
        /// pass that leaves the main queue empty.
        /// </summary>
        public event FinishedTransfersEvent OnFinishedTransfers;
        public event DataTransferItemAddedToQueueEvent OnItemAddedToQueue;
        public event DataTransferItemRemovedFromQueueEvent OnItemRemovedFromQueue;


        public event PrioritizeCompleteEvent OnPrioritizeComplete;


        /// <summary>
        /// Read fresh on every call: an Up queue uses ThrottleBytesUp and every other direction
        /// uses ThrottleBytesDown. Config changes therefore reach the next send, or the running
        /// item through UpdateBandwidth.
        /// </summary>
        private long ThrottleBytes
        {
            get
            {
                long throttle = _queuedirection == SyncDirection.Up ? 
                                _usersession.Config.ThrottleBytesUp : _usersession.Config.ThrottleBytesDown;

                return throttle;
            }
        }

        /// <summary>
        /// Reads the ring that TransferProgressChanged fills. For example, slots [300, 500, 0, …]
        /// give samplecount 2 and an average of 400. Once the ring has wrapped, all 99 writable
        /// slots are non-zero and the average covers the last 99 samples.
        /// </summary>
        public double AverageBps(out int samplecount)
        {
            // This counts samples up to the first zero slot (the last slot is never written), so
            // only filled samples are averaged; with none the average is 0.
            int i = 0;
            for (; i < (_speedSamples.Length - 1); i++)
            {
                if (_speedSamples[i] == 0) break;
            }

            samplecount = i;
            double d = _speedSamples.Take(i).DefaultIfEmpty().Average();
            return d;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _enableTimeFilter;
        public bool EnableTimeFilter
        {
            get { return _enableTimeFilter; }
            set { _enableTimeFilter = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _paused;
        /// <summary>
        /// The worker checks this on every wake. While it is true, the worker resets the wait
        /// object and goes back to waiting, so nothing is dequeued until it is cleared.
        /// </summary>
        public bool Paused
        {
            get { return _paused; }
            set { _paused = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _canIdle;
        /// <summary>
        /// Used only when every list is empty and MAX_WAIT seconds have passed since the last send.
        /// True sends a NOOPObject heartbeat, and false closes the idle connection instead.
        /// </summary>
        public bool CanIdle
        {
            get { return _canIdle; }
            set { _canIdle = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _reorderQueue;
        /// <summary>
        /// true if we are to reorder queue based on new entries
        /// </summary>
        public bool ReorderQueue
        {
            get { return _reorderQueue; }
            set { _reorderQueue = value; }
        }

        /// <summary>
        /// Cast from the session on every access. It supplies the PriorityExts map of extension to
        /// rank that all the comparison methods and GetInsertIndex use.
        /// </summary>
        private SynchronisationHandler SynchronisationHandler
        {
            get { return (SynchronisationHandler)_usersession.SynchronisationHandler; }
        }

        /// <summary>
        /// true if the queue has encountered errors
        /// </summary>
        public bool HasErrors
        {
            // Set by Stop when work was left over, and by the worker on Sync failures, going
            // offline and transmission errors. Only ResetErrors clears it.
            get { return _haserrors; }
        }

        /// <summary>
        /// Get the total number of items in the queue
        /// </summary>
        public int ItemCount
        {
            // Returns 0 whenever the client is offline, whatever is queued. Information items are
            // not counted, and the current item counts only if its direction is Up or Down. For
            // example, 2 priority, 3 queued, 1 requeued and a current Up item give 7.
            get
            {
                lock (_syncroot)
                {
                    if (_client.OfflineMode) 
                    {
                        return 0;
                    }

                    return (_queue == null ? 0 : _queue.Count) +
                           (_requeue == null ? 0 : _requeue.Count) +
                           (_priorityqueue == null ? 0 : _priorityqueue.Count) +
                           (_current != null && 
                                (_current.Direction == SyncDirection.Down ||
                                 _current.Direction == SyncDirection.Up) ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// Read without taking _syncroot.
        /// </summary>
        public int InformationCount
        {
            get
            {
                return _informationobjects.Count;
            }
        }


        /// <summary>
        /// Get the current item if it's a data transfer object...
        /// CurrentSync will return all, whereas this will ignore
        /// metadata and other communication object types
        /// </summary>
        public IDataTransferObject CurrentTransfer
        {
            // Null both when nothing is running and when the running item is not a data transfer,
            // such as a NOOP heartbeat or an information object.
            get
            {
                return _current as IDataTransferObject;
            }
        }

        /// <summary>
        /// Get the current item being processed by the queue
        /// </summary>
        public SyncObject CurrentSync
        {
            get { return _current; }
        }


        /// <summary>
        /// true if we are currently in OFFLINE mode
        /// </summary>
        public bool IsOffline
        {
            get { return _client.OfflineMode; }
        }

        /// <summary>
        /// Get an array of all items...
        /// </summary>
        public SyncObject[] Items
        {
            // Copies only the main queue, without the lock; priority, requeued and information
            // items are not included.
            get
            {
                return _queue.ToArray();
            }
        }

        /// <summary>
        /// Get the internal item at the specified index
        /// </summary>
        /// <param name="index">index of item</param>
        /// <returns>An internal item</returns>
        public SyncObject GetItemAt(int index)
        {
            // Indexes a virtual list in the order current, priority, main queue, requeue. With a
            // current item, 2 priority and 3 queued, index 3 becomes 2 after the decrement, skips
            // the 2 priority items and returns _queue[0]. An index past every list returns null.
            lock (_syncroot)
            {
                if (_current != null)
                {
                    if (index == 0)
                    {
                        return _current;
                    }
                    index--;
                }

                if (_priorityqueue.Count > index) return _priorityqueue[index];
                if (_queue.Count + _priorityqueue.Count > index) return _queue[index - _priorityqueue.Count];
                if (_queue.Count + _priorityqueue.Count + _requeue.Count > index) return _requeue[index - _priorityqueue.Count - _queue.Count];
            }
            return null;
        }

        /// <summary>
        /// Get an array of the next X items, including current item if we are currently transfering
        /// Call this function with 0 to retrieve current item only...
        /// </summary>
        /// <param name="count">Number of items</param>
        /// <returns>Next X items or null</returns>
        public SyncObject[] GetItems(int count)
        {
            // Walks the same virtual order as GetItemAt: current, priority, main queue, requeue.
            // With count 4, a current item, 1 priority item and 5 queued, it returns current, the
            // priority item and _queue[0..1].
            int reqcount = count;
            List<SyncObject> items = new List<SyncObject>();

            // A count of 0 returns an empty array before the lock is taken, even when an item is
            // running.
            if (reqcount == 0)
            {
                return items.ToArray();
            }

            lock (_syncroot)
            {
                if (reqcount > 0 && _current != null) 
                {
                    items.Add(_current);
                    reqcount--;
                }

                // When fewer slots remain than there are priority items, only the front prefix is
                // taken and the remaining count drops to 0, which keeps both later blocks from
                // adding anything.
                if (reqcount < _priorityqueue.Count)
                {
                    items.AddRange(_priorityqueue.GetRange(0, reqcount));
                    reqcount = 0;
                }
                else if (_priorityqueue.Count > 0)
                {
                    items.AddRange(_priorityqueue);
                    reqcount -= _priorityqueue.Count;
                }

                if (reqcount > 0 &&
                    reqcount < _queue.Count)
                {
                    items.AddRange(_queue.GetRange(0, reqcount));
                    reqcount = 0;
                }
                else if (reqcount > 0)
                {
                    items.AddRange(_queue);
                    reqcount -= _queue.Count;
                }

                if (reqcount > 0 &&
                    reqcount < _requeue.Count)
                {
                    items.AddRange(_requeue.GetRange(0, reqcount));
                    reqcount = 0;
                }
                else if (reqcount > 0)
                {
                    items.AddRange(_requeue);
                    reqcount -= _requeue.Count;
                }
            }
            return items.ToArray();
        }


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private long _totalSize = 0;
        /// <summary>
        /// Changed only by ItemAddedToQueue and ItemRemovedFromQueue, which add or subtract
        /// IDataTransferObject.Size as items enter or leave the lists.
        /// </summary>
        public long TotalSize 
        {
            get { return _totalSize; }
            private set { _totalSize = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private long _totalTransfered = 0;
        /// <summary>
        /// Grows by the full size of each transfer that reports completion. The setter is private
        /// and nothing in this class resets it.
        /// </summary>
        public long TotalTransfered
        {
            get { return _totalTransfered; }
            private set { _totalTransfered = value; }
        }

        /// <summary>
        /// Finds a specific item in the queue
        /// </summary>
        /// <param name="obj">Equatable object</param>
        /// <returns>A queued item that matches the equatable object, otherwise null</returns>
        public IDataTransferObject FindItem(IDataTransferObject obj)
        {
            // Searches only the running item and the priority queue, using Equals. An item sitting
            // in the main queue or requeue is not found and gives null.
            lock (_syncroot)
            {
                if ((obj as SyncObject) == null)
                {
                    return null;
                }

                if (_current != null && _current.Equals(obj))
                {
                    return CurrentTransfer;
                }

                SyncObject syncobj = (SyncObject) obj;

                int index = _priorityqueue.IndexOf(syncobj);
                if (index > -1)
                {
                    return _priorityqueue[index] as IDataTransferObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Updates bandwidth throttling for the given parameters...
        /// </summary>
        public void UpdateBandwidth()
        {
            // Re-copies the encryption flag from config and pushes the current throttle into the
            // running transfer's stream. Queued items pick up the throttle when the worker sends
            // them.
            if (_usersession.Config.EncryptTransfers != _client.EncryptTransfers)
            {
                _client.EncryptTransfers = _usersession.Config.EncryptTransfers;
            }

            IDataTransferObject obj = _current as IDataTransferObject;

            if (obj != null)
            {
                obj.UpdateStream(ThrottleBytes);
            }
        }

        /// <summary>
        /// Reset the error flag
        /// </summary>
        public void ResetErrors()
        {
            _haserrors = false;
        }

        /// <summary>
        /// Set the new server address...
        /// </summary>
        /// <param name="server">The address of the server</param>
        /// <param name="port">The port that the server is hosting transfers on</param>
        public void SetServer(string server, int port)
        {
            _client.SetServer(server, port);
        }

        /// <summary>
        /// Removes the items from the queues that match the specified unique id
        /// </summary>
        /// <param name="uniqueidentifier">The unique identifier of the item</param>
        /// <returns>True if the item was aborted or removed, false otherwise</returns>
        public bool RemoveItem(string uniqueidentifier)
        {
            // Returns false without removing anything when the running item is a data transfer
            // with this id. Otherwise it removes the first match from each of the main queue,
            // requeue and priority queue, completing it and raising the removed event. It returns
            // true even when nothing matched.
            lock (_syncroot)
            {
                if ((_current != null) &&
                    (_current.UniqueIdentifier == uniqueidentifier) &&
                    (_current as IDataTransferObject) != null) 
                {
                        return false;
                }
            }

            SyncObject removeitem = null;

            for (int i = 0; i < _queue.Count; i++)
            {
                SyncObject item;
                lock(_syncroot)
                {
                    // The lock is released between reads, so the list may have shrunk since the
                    // loop condition was checked. This re-check stops the read from going out of
                    // range.
                    if (i >= _queue.Count) break;
                    item = _queue[i];
                }
                if ((item != null) &&
                    (item.UniqueIdentifier == uniqueidentifier))
                {
                    removeitem = item;
                    break;
                }
            }
            if (removeitem != null)
            {
                // The item is completed before it leaves the list, so anything waiting on its
                // completion is released even though it was never sent.
                var completable = removeitem as ICompletable;
                if (completable != null) completable.Complete();
                lock (_syncroot) _queue.Remove(removeitem);
                var obj = removeitem as IDataTransferObject;
                if ((obj != null) && (OnItemRemovedFromQueue != null))
                {
                    OnItemRemovedFromQueue(obj);
                }
            }
            removeitem = null;
            for (int i = 0; i < _requeue.Count; i++)
            {
                SyncObject item;
                lock (_syncroot)
                {
                    if (i >= _requeue.Count) break;
                    item = _requeue[i];
                }
                if ((item != null) &&
                    (item.UniqueIdentifier == uniqueidentifier))
                {
                    removeitem = item;
                    break;
                }
            }
            if (removeitem != null)
            {
                var completable = removeitem as ICompletable;
                if (completable != null) completable.Complete();
                lock (_syncroot) _requeue.Remove(removeitem);
                var obj = removeitem as IDataTransferObject;
                if ((obj != null) && (OnItemRemovedFromQueue != null))
                {
                    OnItemRemovedFromQueue(obj);
                }
            }
            removeitem = null;
            lock (_syncroot)
            {
                foreach (SyncObject item in _priorityqueue)
                {
                    if (item.UniqueIdentifier == uniqueidentifier)
                    {
                        removeitem = item;
                        break;
                    }
                }
            }
            if (removeitem != null)
            {
                var completable = removeitem as ICompletable;
                if (completable != null) completable.Complete();
                lock (_syncroot)
                {
                    _priorityqueue.Remove(removeitem);
                }
                var obj = removeitem as IDataTransferObject;
                if ((obj != null) && (OnItemRemovedFromQueue != null))
                {
                    OnItemRemovedFromQueue(obj);
                }
            }
            // Wakes the worker so it looks at the changed lists at once instead of waiting for its
            // 15 second timeout.
            if (_event != null) _event.Set();
            if (OnQueueCountChanged != null) OnQueueCountChanged(ItemCount, TotalTransfered, TotalSize);

            return true;
        }

        /// <summary>
        /// Adds an item to the queue...
        /// </summary>
        /// <param name="obj">Item to add</param>
        public void AddItem(SyncObject obj)
        {
            // When the queue is stopped, an ICompletable item is completed and dropped. An item
            // that is not completable falls through and is queued anyway.
            if (!Running)
            {
                var completable = obj as ICompletable;
                if (completable != null)
                {
                    completable.Complete();
                    return;
                }
            }
            
            lock (_syncroot)
            {
                // Sync items hard-abort any running transfer and go to the head of the main queue
                // without a duplicate check. The added event reports index 0.
                if (obj.Direction == SyncDirection.Sync)
                {
                    //Sync ops take priority, so abort whatever we are doing.
                    if (CurrentTransfer != null) CurrentTransfer.HardAbort(false);
                    _queue.Insert(0, obj);
                    var dataTransferObject = obj as IDataTransferObject;
                    if (dataTransferObject != null && OnItemAddedToQueue != null)
                    {
                        OnItemAddedToQueue(dataTransferObject, 0);
                    }
                }
                else if (obj.Direction == SyncDirection.Information)
                {
                    // Information items go to their own de-duplicated list. No added event is
                    // raised, so they never change TotalSize.
                    if (!_informationobjects.Contains(obj))
                    {
                        _informationobjects.Add(obj);
                    }
                }
                else if (!_queue.Contains(obj) && !_requeue.Contains(obj) && !obj.Equals(_current))
                {
                    // Items already in the main queue or requeue, or equal to the running item,
                    // are dropped silently; the priority queue is not checked. A new item's
                    // position comes from GetInsertIndex, and a non-data item gets int.MinValue
                    // there, which InsertItem turns into the front.
                    if (ReorderQueue)
                    {
                        int index = GetInsertIndex(obj as IDataTransferObject);
                        InsertItem(obj, index);
                    }
                    else
                    {
                        InsertItem(obj, int.MaxValue);
                    }
                }
            }

            if (_event != null) _event.Set();
            // Only Up and Down items change the count that listeners see, so the count event is
            // skipped for Sync and Information additions.
            if (OnQueueCountChanged != null)
            {
                if (obj.Direction == SyncDirection.Down || obj.Direction == SyncDirection.Up)
                {
                    OnQueueCountChanged(ItemCount, TotalTransfered, TotalSize);
                }
            }
        }

        /// <summary>
        /// Adds an item to the priority queue...
        /// </summary>
        /// <param name="obj">Item to add</param>
        /// <returns>true if the item was added</returns>
        public bool AddItemNext(IDataTransferObject obj)
        {
            // A stopped queue completes the item and reports false. While running, it rejects
            // non-SyncObject items, items already in the priority queue, and an item that is
            // already running as priority. The item is appended to the priority list without an
            // added event, so TotalSize does not include it.
            if (!Running)
            {
                var completable = obj as ICompletable;
                if (completable != null) completable.Complete();
                return false;
            }


            lock (_syncroot)
            {
                var syncObj = obj as SyncObject;
                if (syncObj == null ||
                    (_priorityqueue != null && _priorityqueue.Contains(syncObj)) ||
                    (_current != null && _current.Equals(obj) && _ispriority)) return false;

                _priorityqueue.Add(syncObj);
                // Soft-aborting a running non-priority transfer frees the worker, which always
                // serves the priority list first on its next pass.
                if (!_ispriority && _current is IDataTransferObject)
                {
                    ((IDataTransferObject)_current).SoftAbort(true);
                }
            }
            if (_event != null) _event.Set();

            if (OnQueueCountChanged != null)
                OnQueueCountChanged(ItemCount, TotalTransfered, TotalSize);
            
            return true;
        }

        /// <summary>
        /// Adds to the requeue under the lock without de-duplicating, waking the worker or raising
        /// events. The item is picked up when the worker next merges the requeue.
        /// </summary>
        public void ReQueueItem(SyncObject obj)
        {
            lock (_syncroot)
            {
                _requeue.Add(obj);
            }
        }

        /// <summary>
        /// Add a batch of items to the queue, sorted trees only...
        /// </summary>
        /// <param name="objs">Items to add</param>        
        public void AddItemBatch(SyncObject[] objs)
        {
            // An empty batch does nothing, and a stopped queue completes every completable item in
            // it. Unlike AddItem, the batch always uses GetInsertIndex whatever ReorderQueue says,
            // and it completes duplicates instead of dropping them silently.
            if (objs.Length == 0)
            {
                // no items
            }
            else if (!Running)
            {
                foreach (var obj in objs)
                {
                    var completable = obj as ICompletable;
                    if (completable != null) completable.Complete();
                }
            }
            else
            {
                lock (_syncroot)
                {
                    foreach (SyncObject obj in objs)
                    {
                        if (obj.Direction == SyncDirection.Information)
                        {
                            if (!_informationobjects.Contains(obj)) _informationobjects.Add(obj);
                        }
                        else if (!_queue.Contains(obj) && !_requeue.Contains(obj) && !obj.Equals(_current))
                        {
                            int addindex;
                            int index = GetInsertIndex(obj as IDataTransferObject);
                            // This is the same clamping as InsertItem, done inline so that each
                            // insert does not run InsertItem's soft-abort check. That check is
                            // made once after the whole batch.
                            if (index <= 0)
                            {
                                addindex = 0;
                                _queue.Insert(0, obj);
                            }
                            else if (index >= _queue.Count)
                            {
                                _queue.Add(obj);
                                addindex = _queue.IndexOf(obj);
                            }
                            else
                            {
                                addindex = index;
                                _queue.Insert(index, obj);
                            }
                            var dataTransferObject = obj as IDataTransferObject;
                            if (dataTransferObject != null && (addindex != -1) && (OnItemAddedToQueue != null))
                            {
                                OnItemAddedToQueue(dataTransferObject, addindex);
                            }
                        }
                        else
                        {
                            // Duplicates of queued, requeued or running items are completed here
                            // so their waiters are released.
                            var completable = obj as ICompletable;
                            if (completable != null) completable.Complete();
                        }
                    }


                    // After all inserts, a running non-priority item is soft-aborted once if the
                    // new head of the main queue outranks it.
                    if (!_ispriority && _queue.Count > 0 && _current != null)
                    {
                        //We definately have an item that is higher priority...
                        if (Compare(_queue[0], _current) < 0)
                        {
                            if (_current is IDataTransferObject) ((IDataTransferObject)_current).SoftAbort(true);
                        }
                    }
                }
                if (_event != null) _event.Set();

                if (OnQueueCountChanged != null) OnQueueCountChanged(ItemCount, TotalTransfered, TotalSize);
            }
        }

        /// <summary>
        /// Aborts all transfers that matches the specified unique identifier
        /// </summary>
        /// <param name="uniqueidentifier">Unique id of file/folder to abort</param>
        public void Abort(string uniqueidentifier, bool fromFilesystem)
        {
            // Hard-aborts a matching running transfer but leaves every queued copy in place.
            Abort(uniqueidentifier, false, fromFilesystem);
        }

        /// <summary>
        /// Aborts all transfers that matches the specified unique identifier
        /// </summary>
        /// <param name="uniqueidentifier">Unique id of file/folder to abort</param>
        /// <param name="remove">True to remove the file/tree from the queue</param>
        public void Abort(string uniqueidentifier, bool remove, bool fromFilesystem)
        {
            // Only a running data transfer with this id is hard-aborted. The worker's finally
            // block then moves that hard-aborted item into the requeue. With remove set, the first
            // match in each list is completed and removed as in RemoveItem.
            lock (_syncroot)
            {
                if ((_current != null) &&
                    (_current.UniqueIdentifier == uniqueidentifier) &&
                    (_current as IDataTransferObject) != null)
                {
                    ((IDataTransferObject) _current).HardAbort(fromFilesystem);
                }
            }

            if (remove)
            {
                SyncObject removeitem = null;

                for (int i = 0; i < _queue.Count; i++)
                {
                    SyncObject item;
                    lock (_syncroot)
                    {
                        if (i >= _queue.Count) break;
                        item = _queue[i];
                    }
                    if ((item != null) &&
                        (item.UniqueIdentifier == uniqueidentifier))
                    {
                        removeitem = item;
                        break;
                    }
                }
                if (removeitem != null)
                {
                    var completable = removeitem as ICompletable;
                    if (completable != null) completable.Complete();
                    lock (_syncroot) _queue.Remove(removeitem);
                    var dataTransferObject = removeitem as IDataTransferObject;
                    if (dataTransferObject != null && (OnItemRemovedFromQueue != null))
                    {
                        OnItemRemovedFromQueue(dataTransferObject);
                    }
                }
                removeitem = null;
                for (int i = 0; i < _requeue.Count; i++)
                {
                    SyncObject item;
                    lock (_syncroot)
                    {
                        if (i >= _requeue.Count) break;
                        item = _requeue[i];
                    }
                    if ((item != null) &&
                        (item.UniqueIdentifier == uniqueidentifier))
                    {
                        removeitem = item;
                        break;
                    }
                }
                if (removeitem != null)
                {
                    var completable = removeitem as ICompletable;
                    if (completable != null) completable.Complete();
                    lock (_syncroot) _requeue.Remove(removeitem);
                    var dataTransferObject = removeitem as IDataTransferObject;
                    if (dataTransferObject != null && (OnItemRemovedFromQueue != null))
                    {
                        OnItemRemovedFromQueue(dataTransferObject);
                    }
                }
                removeitem = null;
                lock (_syncroot)
                {
                    foreach (SyncObject item in _priorityqueue)
                    {
                        if (item.UniqueIdentifier == uniqueidentifier)
                        {
                            removeitem = item;
                            break;
                        }
                    }
                }
                if (removeitem != null)
                {
                    var completable = removeitem as ICompletable;
                    if (completable != null) completable.Complete();
                    lock (_syncroot)
                    {
                        _priorityqueue.Remove(removeitem);
                    }
                    var dataTransferObject = removeitem as IDataTransferObject;
                    if ((dataTransferObject) != null && (OnItemRemovedFromQueue != null))
                    {
                        OnItemRemovedFromQueue(dataTransferObject);
                    }
                }
            }
            if (_event != null) _event.Set();
            if (OnQueueCountChanged != null) 
                OnQueueCountChanged(ItemCount, TotalTransfered, TotalSize);
        }

        /// <summary>
        /// Abort all transfers starting with the given path...
        /// </summary>
        /// <param name="path">The path of the file or folder</param>
        public void AbortByPath(string path, bool fromFilesystem)
        {
            // Checks only the running item; queued items with the path are untouched. The first
            // path.Length characters are compared ignoring case, so "C:\Docs" matches a current
            // path of "c:\docs\a.txt".
            lock (_syncroot)
            {
                if (_current == null ||
                    !(_current is IDataTransferObject) ||
                    ((IDataTransferObject) _current).Path == null) return;

                if (String.Compare(((IDataTransferObject)_current).Path, 0, path, 0, path.Length, true) == 0)
                {
                    ((IDataTransferObject) _current).HardAbort(fromFilesystem);
                }
            }
        }


        /// <summary>
        /// Start the queue
        /// </summary>
        public void Start()
        {
            // _startLock keeps Start and Stop from overlapping. A thread left over from a Stop
            // whose join timed out is joined here first, so Start can block until it exits. Each
            // start gets a fresh wait object, because the old worker closes its own on exit.
            lock(_startLock)
            {
                if (Running) return;
                if (_commsThread != null)
                    _commsThread.Join();
                _running = true;
                _event = _usersession.Factory.GetWaitObject(false);
                _commsThread = new Thread(ThreadProc) { IsBackground = true };
                _commsThread.Start();
                // _stopped starts signalled, so WaitForStop returns at once before the first
                // Start. Resetting it here makes WaitForStop block until the next Stop.
                _stopped.Reset();
            }
        }

        public void StopAsync()
        {
            // Runs Stop on a pool thread. Any exception is written to the debug output instead of
            // reaching the caller.
            ThreadPool.QueueUserWorkItem(Stop);
        }

        private void Stop(object state)
        {
            try
            {
                Stop();
            }
            catch (Exception e)
            {
                Debug.WriteLine("Unable to stop transfer queue:");
                Debug.WriteLine(e);
            }
        }

        public void WaitForStop()
        {
            // Waits at most 5 seconds and discards whether the stop signal arrived, so callers
            // cannot tell a timeout from a completed stop.
            _stopped.WaitOne(5000, false);
        }

        /// <summary>
        /// Shuts down the transfer queue.. all queued items are marked as complete
        /// to clear out the integrity queue..
        /// </summary>
        public void Stop()
        {
            try
            {
                // The running state is captured before it is cleared, so leftover work counts as
                // an error only when the worker was active.
                bool hadErrors = Running;
                lock (_startLock)
                {
                    lock (_syncroot)
                    {
                        // Clearing the flag under both locks makes the worker's while loop exit at
                        // its next check, and makes AddItem and related methods complete new items
                        // instead of queueing them.
                        _running = false;
                        LogEvent("Stopping transfer queue");

                        // The priority and information lists are not counted here; only leftover
                        // main-queue or requeued items set the error flag.
                        if (hadErrors && _queue.Count + _requeue.Count > 0)
                        {
                            // there is something in the queue and the thread is running, so
                            // that would mean there are queue errors, therefore.. set the flag
                            _haserrors = true;
                        }

                        // The capacity has one extra slot for the running item's id.
                        List<string> dirty = new List<string>(_queue.Count + _priorityqueue.Count + _informationobjects.Count + _requeue.Count + 1);
                        if (CurrentTransfer != null) CurrentTransfer.HardAbort(false);
                        // The running item is aborted through ICompletable.Abort rather than
                        // completed, unlike every queued item below.
                        if (CurrentSync != null)
                        {
                            var completable = CurrentSync as ICompletable;
                            if (completable != null) completable.Abort();
                            dirty.Add(CurrentSync.UniqueIdentifier);
                        }
                        // Every queued item is completed and its id collected for DumpDirtyIds.
                        // Main-queue ids are always added, while priority, requeued and
                        // information ids are added only for ICommunicationObject items.
                        while (_priorityqueue.Count > 0)
                        {
                            var remitem = _priorityqueue[0];
                            var completable = remitem as ICompletable;
                            if (completable != null) completable.Complete();
                            var commsobject = remitem as ICommunicationObject;
                            if (commsobject != null) dirty.Add(commsobject.UniqueIdentifier);
                            _priorityqueue.RemoveAt(0);
                        }

                        while (_queue.Count > 0)
                        {
                            var remitem = _queue[0];
                            var completable = remitem as ICompletable;
                            if (completable != null) completable.Complete();
                            dirty.Add(remitem.UniqueIdentifier);
                            _queue.RemoveAt(0);
                        }


                        while (_requeue.Count > 0)
                        {
                            var remitem = _requeue[0];
                            var completable = remitem as ICompletable;
                            if (completable != null) completable.Complete();
                            var commsobject = remitem as ICommunicationObject;
                            if (commsobject != null) dirty.Add(commsobject.UniqueIdentifier);
                            _requeue.RemoveAt(0);
                        }

                        while (_informationobjects.Count > 0)
                        {
                            var remitem = _informationobjects[0];
                            var completable = remitem as ICompletable;
                            if (completable != null) completable.Complete();
                            var commsobject = remitem as ICommunicationObject;
                            if (commsobject != null) dirty.Add(commsobject.UniqueIdentifier);
                            _informationobjects.RemoveAt(0);
                        }

                        // reset all dirty states for each object, so that they
                        // are nolonger 'tracked' by the db
                        _usersession.MetadataHandler.DumpDirtyIds(dirty);
                    }
                }

                // The client is closed outside the locks. Setting the event afterwards wakes the
                // worker so it sees the cleared flag instead of sleeping out its 15 second wait.
                if (_client != null)
                {
                    _client.CloseDataPorts();
                    _client.Close();
                }
                if (_event != null) _event.Set();
                if (_commsThread != null && _commsThread.IsAlive)
                {
                    // The join waits up to 3 seconds. The thread reference is kept if the worker
                    // is still alive, so the next Start joins it before creating a new one.
                    _commsThread.Join(3000);
                    if (!_commsThread.IsAlive)
                        _commsThread = null;
                }
                LogEvent("Transfer queue stopped");
                Debug.WriteLine("Transfer thread stopped");
            }
            finally
            {
                // Always signalled, even when stopping throws, so WaitForStop never waits out its
                // full timeout because of a failed stop.
                _stopped.Set();
            }
        }

        public bool Running
        {
            get { return _running; }
        }

        #region Private Members

        /// <summary>
        /// Attached just before a data transfer is sent and removed by EndSyncingItem afterwards.
        /// This keeps handlers from piling up when the same item is sent again.
        /// </summary>
        private void BeginSyncingItem(TransferQueue queue, ICommunicationObject obj)
        {
            var dataobj = obj as IDataTransferObject;
            if (dataobj == null) return;
            dataobj.TransferFinished += TransferFinished;
            dataobj.ProgressChanged += TransferProgressChanged;
        }

        private void EndSyncingItem(TransferQueue queue, ICommunicationObject obj)
        {
            var dataobj = obj as IDataTransferObject;
            if (dataobj == null) return;
            dataobj.TransferFinished -= TransferFinished;
            dataobj.ProgressChanged -= TransferProgressChanged;
        }

        /// <summary>
        /// Only a completed transfer counts, and it adds its whole TotalSize. Failed or aborted
        /// attempts add nothing.
        /// </summary>
        private void TransferFinished(IDataTransferObject sender, bool didcomplete, TransferFailedReason reason)
        {
            if (!didcomplete) return;
            TotalTransfered += sender.TotalSize;
        }

        /// <summary>
        /// Only positive speeds are kept, at most one every TIMER_REFRESH seconds. _lastSampled
        /// starts at DateTime.MinValue, so the first positive reading is stored at once.
        /// </summary>
        private void TransferProgressChanged(IDataTransferObject sender)
        {
            var bps = sender.CurrentBps;
            if (bps > 0)
            {
                if ((DateTime.Now - _lastSampled).TotalSeconds >= TIMER_REFRESH)
                {
                    _lastSampled = DateTime.Now;
                    // The index wraps to 0 when it reaches the last slot, so slot 99 is never
                    // written. This matches AverageBps stopping before it. After 99 samples, the
                    // next one overwrites slot 0.
                    if (_currentSpeedIndex >= _speedSamples.Length - 1)
                    {
                        _currentSpeedIndex = 0;
                    }

                    _speedSamples[_currentSpeedIndex++] = bps;
                }
            }
        }

        /// <summary>
        /// Online notices are re-raised on the client's own thread, unlike offline notices, which
        /// are spread over pool threads.
        /// </summary>
        private void ClientOnEnteringOnlineMode()
        {
            if (OnEnteringOnlineMode != null)
                OnEnteringOnlineMode();
        }

        private void ClientOnEnteringOfflineMode()
        {
            // The offline event is raised asynchronously, each handler on a pool thread of its
            // own, so the socket client's thread is not blocked by the handlers.
            if (OnEnteringOfflineMode != null)
                foreach (var handler in OnEnteringOfflineMode.GetInvocationList())
                    ThreadPool.QueueUserWorkItem(EnterOfflineModeCallback, handler);
        }

        /// <summary>
        /// Each queued pool item carries one delegate from the invocation list, and it is cast back
        /// and invoked here.
        /// </summary>
        private void EnterOfflineModeCallback(object handler)
        {
            ((EnteringOfflineModeEvent)handler)();
        }

        /// <summary>
        /// The index argument is ignored; only the item's Size is added to the running total.
        /// </summary>
        private void ItemAddedToQueue(IDataTransferObject obj, int index)
        {
            if (obj == null) return;
            TotalSize += obj.Size;
            Debug.WriteLine("TotalSize: " + TotalSize);
        }

        private void ItemRemovedFromQueue(IDataTransferObject obj)
        {
            if (obj == null) return;
            TotalSize -= obj.Size;
            Debug.WriteLine("TotalSize: " + TotalSize);
        }

        /// <summary>
        /// Every caller here holds _syncroot. An index of 0 or less goes to the front, an index of
        /// at least Count is appended (int.MaxValue from GetInsertIndex lands here), and anything
        /// else is a plain insert. The added event then counts the item's size in TotalSize.
        /// </summary>
        private void InsertItem(SyncObject obj, int index)
        {
            int addindex;
            if (index <= 0)
            {
                addindex = 0;
                _queue.Insert(0, obj);
            }
            else if (index >= _queue.Count) //Greater than the count, add to the end...
            {
                _queue.Add(obj);
                addindex = _queue.IndexOf(obj);
            }
            else
            {
                addindex = index;
                _queue.Insert(index, obj);
            }

            // If the new item outranks the running non-priority transfer, that transfer is
            // soft-aborted. The worker then reinserts it, and the better-ranked item is sent
            // first.
            if (ReorderQueue && !_ispriority && _current != null)
            {
                //We definately have an item that is higher priority...
                if (Compare(obj, _current) < 0)
                {
                    if (_current is IDataTransferObject)
                    {
                        ((IDataTransferObject) _current).SoftAbort(true);
                    }
                }
            }

            var dataTransferObject = obj as IDataTransferObject;
            if (dataTransferObject != null && (addindex != -1) && (OnItemAddedToQueue != null))
            {
                OnItemAddedToQueue(dataTransferObject, addindex);
            }
        }

        /// <summary>
        /// Both flags are volatile because the worker reads them outside any lock. _ispriority is
        /// true only while the worker handles an item taken from the priority list, and it is
        /// cleared at the start of each pass.
        /// </summary>
        private volatile bool _running;
        private volatile bool _ispriority;
        private bool _haserrors;
        /// <summary>
        /// Serialises Start and Stop. Stop takes it before _syncroot, and no method here takes them
        /// in the other order.
        /// </summary>
        private readonly object _startLock = new object();
        private readonly object _syncroot = new object();
        /// <summary>
        /// The item the worker is processing. It is set and cleared under _syncroot and compared by
        /// the add methods so that a running item is not queued twice.
        /// </summary>
        private SyncObject _current;

        private const int MIN_SIZE = 5242880;       // 5mb

        private readonly SocketClient.SocketClient _client;
        private readonly IUserSession _usersession;
        //priority queue, inserted at arbitrary location
        private readonly List<SyncObject> _queue;
        /// <summary>
        /// Served strictly first-in, first-out and ahead of every other list. Items arrive only
        /// through AddItemNext.
        /// </summary>
        private readonly List<SyncObject> _priorityqueue;
        /// <summary>
        /// Holds items sent 15 times, busy items, hard-aborted items and failed items. It is never
        /// dequeued directly; the worker and Prioritize merge it back into the main queue.
        /// </summary>
        private readonly List<SyncObject> _requeue;
        /// <summary>
        /// Created by Start, and closed and nulled by the worker when it exits. Every Set in the
        /// public methods is therefore guarded by a null check.
        /// </summary>
        private IWaitObject _event = null;
        private Thread _commsThread = null;

        private const string LOGNAME = "TransferQueue";
        /// <summary>
        /// Updated after each real send. The idle check compares it with MAX_WAIT to decide between
        /// waiting, sending a heartbeat or closing the connection.
        /// </summary>
        private DateTime _lastsend = DateTime.Now;

        private readonly SyncDirection _queuedirection;

        private readonly List<SyncObject> _informationobjects; // information ops can share
        private readonly ManualResetEvent _stopped = new ManualResetEvent(true);

        private const int MAX_WAIT = 40;    // if we dont send anything for 40s, send a heartbeat...
        private const int DEFAULT_QUEUE_SIZE = 128;

        /// <summary>
        /// A ring of 100 slots, of which only the first 99 are ever written by
        /// TransferProgressChanged.
        /// </summary>
        private readonly long[] _speedSamples = new long[100];
        private int _currentSpeedIndex;
        private DateTime _lastSampled = DateTime.MinValue;
        private const int TIMER_REFRESH = 5;


        /// <summary>
        /// The worker thread body. Each pass waits for a signal or 15 seconds, skips while offline
        /// or paused, handles the idle case, and sleeps the configured delay. It then dequeues one
        /// item, sends it or sorts it into the requeue, and finally merges the requeue and decides
        /// whether to re-signal itself. Exceptions are caught at two levels so the loop keeps
        /// running until Running turns false.
        /// </summary>
        private void ThreadProc()
        {
            _usersession.SystemTools.SetThreadName("Transfer Queue");

            // haven't sent anything or we are over due... start transmission...
            bool requiresnoop = false;
            while (Running)
            {
                try
                {
                    // The timeout makes the loop poll at least every 15 seconds, so queued work is
                    // still picked up if a Set is missed.
                    _event.WaitOne(15000, false);
                    // Resetting the event before continuing makes the next wait last its full 15
                    // seconds instead of spinning while offline or paused.
                    if (_client.OfflineMode || Paused)
                    {
                        // instead of wastefully wait, okay.
                        // just return to the loop, and let the filesystemhandler
                        // wait until we come back online..
                        _event.Reset();
                        continue;
                    }
                    lock (_syncroot)
                    {
                        // With every list empty, the worker waits again until MAX_WAIT seconds
                        // have passed since the last send. After that, CanIdle decides between a
                        // heartbeat and closing the connection.
                        if ((_priorityqueue.Count == 0) &&
                            (_queue.Count == 0) &&
                            (_requeue.Count == 0) &&
                            (_informationobjects.Count == 0))
                        {
                            // this guard prevents an infinite loop from happening
                            // when we have no items..
                            if (DateTimeExtensions.SecondsUntilNow(_lastsend) < MAX_WAIT)
                            {
                                _event.Reset();
                                continue;
                            }

                            if (!IsOffline)
                            {
                                if (CanIdle)
                                    requiresnoop = true;
                                else
                                {
                                    // connection is idle...
                                    _client.Close();
                                    _event.Reset();
                                    continue;
                                }


                            }
                        }
                    }

                    // The flag is cleared before each dequeue so that a priority state left from
                    // the previous item cannot exempt this one from the 15-send limit or
                    // requeueing.
                    _ispriority = false;
                    SyncObject item = null;

                    // This delay runs before every dequeue. Its length comes from config and
                    // depends on whether the user session reports the machine as busy or idle.
                    Thread.Sleep((_usersession.IdleState == MachineIdleState.Busy)
                                            ? _usersession.Config.BusyTransferDelay
                                            : _usersession.Config.IdleTransferDelay);

                    lock (_syncroot)
                    {
                        // The dequeue order is priority list, then information list, then main
                        // queue. An item from the priority list marks the pass as priority.
                        if (_priorityqueue.Count > 0)
                        {
                            item = _priorityqueue[0];
                            _priorityqueue.RemoveAt(0);
                            _ispriority = true;
                        }
                        else
                        {
                            // CanTransferNow always returns true, so the information and
                            // main-queue branch is the one that runs.
                            if (!CanTransferNow())
                            {
                                item = null;
                            }
                            else
                            {
                                if (_informationobjects.Count > 0)
                                {
                                    item = _informationobjects[0];
                                    _informationobjects.RemoveAt(0);
                                }
                                else if (_queue.Count > 0)
                                {
                                    item = _queue[0];
                                    _queue.RemoveAt(0);
                                }
                            }
                        }
                        _current = item;
                    }

                    // A NOOPObject is sent only when the idle check set requiresnoop and nothing
                    // real was dequeued. That flag is cleared after the next successful send.
                    if (item == null && requiresnoop)
                    {
                        item = new NOOPObject(_usersession);
                        _current = item;
                    }
                    // Nothing to send: setting the event makes the next wait return at once, so
                    // only the configured delay separates passes.
                    if (item == null)
                    {
                        _event.Set();
                        continue;
                    }
                    // From here on, the outer finally decides whether the worker is signalled for
                    // the next pass.
                    _event.Reset();

                    try
                    {
                        // After 15 attempts a non-priority item has its count reset and is parked
                        // in the requeue without being sent. This path skips the inner finally, so
                        // the item is not completed.
                        if ((item.SendCount >= 15) && !_ispriority)
                        {
                            item.ResetSendCount();
                            lock (_syncroot)
                            {
                                if (!_requeue.Contains(item))
                                {
                                    // Its size is counted again when the requeue drains back through InsertItem.
                                    DecrementTotalSize(item);
                                    _requeue.Add(item);
                                }
                            }
                        }
                        else
                        {
                            // Each attempt raises the send count that the 15-send limit above is
                            // checked against.
                            item.IncrementSend();
                            var throttle = false;
                            try
                            {
                                var obj = item as IDataTransferObject;
                                if (obj != null)
                                {
                                    // it's a transfer object..

                                    _usersession.FileSystem.ReleaseUnusedFiles();

                                    // While the coordinator reports the id as in use or the path
                                    // as write-locked, a non-priority item goes to the requeue for
                                    // a later pass. A priority item is not requeued, and the
                                    // continue still runs the inner finally, which completes it
                                    // and clears _current.
                                    if (_usersession.Coordinator.IsIdInUse(item.UniqueIdentifier) ||
                                        _usersession.Coordinator.IsPathLockedForWriting(obj.Path))
                                    {
                                        // is the id in use? then abort, and retry later...
                                        if (!_ispriority)
                                        {
                                            item.ResetSendCount();
                                            lock (_syncroot)
                                            {
                                                if (!_requeue.Contains(item))
                                                {
                                                    // Its size is counted again when the requeue drains back through InsertItem.
                                                    DecrementTotalSize(item);
                                                    _requeue.Add(item);
                                                }
                                            }
                                        }
                                        continue;
                                    }

                                    // A leftover abort flag from an earlier attempt is cleared so
                                    // that it does not decide the requeue handling in the finally
                                    // block after this send.
                                    if (obj.Aborted) obj.ResetAbortFlag();
                                }

                                // An item with no message is treated as already finished. It is
                                // dequeued without sending, its size is removed from TotalSize,
                                // and the event keeps the worker moving.
                                if (item.Message != null)
                                {
                                    if (OnBeginSyncingItem != null)
                                    {
                                        OnBeginSyncingItem(this, item);
                                        throttle = true;
                                    }

                                    // The throttle is refreshed from config on every send, so
                                    // bandwidth changes reach the next item without a restart.
                                    _client.ThrottleBytes = ThrottleBytes;
                                    _client.Send(item);

                                    // A real send restarts the MAX_WAIT idle timer and cancels any
                                    // pending heartbeat.
                                    _lastsend = DateTime.Now;
                                    requiresnoop = false;
                                }
                                else
                                {
                                    //Item is marked complete, don't send, just dequeue...
                                    _event.Set();
                                    if (OnItemRemovedFromQueue != null) OnItemRemovedFromQueue(item as IDataTransferObject);
                                }
                            }
                            catch
                            {
                                // Only Sync items set the error flag here. The rethrow sends every
                                // failure on to the typed catches below, after this inner finally
                                // has completed the item.
                                if (item.Direction == SyncDirection.Sync) _haserrors = true;
                                throw;
                            }
                            finally
                            {
                                //Processing complete
                                var completable = item as ICompletable;
                                // Runs on success, failure and continue. It completes the item,
                                // clears _current before the count event so that ItemCount
                                // excludes it, and unhooks the progress handlers only when they
                                // were hooked.
                                if (completable != null) completable.Complete();
                                lock (_syncroot) _current = null;
                                if (OnQueueCountChanged != null) OnQueueCountChanged(ItemCount, TotalTransfered, TotalSize);
                                if ((OnEndSyncingItem != null) && throttle) OnEndSyncingItem(this, item);
                                var obj = item as IDataTransferObject;
                                if (obj != null)
                                {
                                    // A hard-aborted transfer goes to the requeue. Its size is
                                    // removed now because InsertItem counts it again when the
                                    // requeue drains.
                                    if (obj.HardAborted)
                                    {
                                        LogEvent("Requeuing aborted object " + item.GetHashCode());
                                        //Re-queue it, it was a hard abort...
                                        lock (_syncroot)
                                        {
                                            if (!_requeue.Contains(item))
                                            {
                                                DecrementTotalSize(item);
                                                _requeue.Add(item);
                                            }
                                        }
                                    }
                                    else if (obj.SoftAborted)
                                    {
                                        // A soft-aborted item is reinserted at the first index i
                                        // from 1 to 49 where it ranks no later than _queue[i], so
                                        // it never goes in front of the current head. With ranks
                                        // [1, 3, 5] and an item of rank 4, i=1 fails and i=2
                                        // succeeds, giving [1, 3, 4, 5].
                                        LogEvent("Adding Soft Aborted item back to queue " + item.GetHashCode());
                                        var added = false;
                                        lock (_syncroot)
                                        {
                                            if (!_queue.Contains(item) && !_requeue.Contains(item))
                                            {
                                                for (int i = 1; i < 50; i++)
                                                {
                                                    if (_queue.Count <= i) break;

                                                    if (Compare(item, _queue[i]) <= 0)
                                                    {
                                                        DecrementTotalSize(item);
                                                        InsertItem(item, i);
                                                        added = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        // With a queue of one item or less, or no slot among the
                                        // first 49, the item goes through AddItem and
                                        // GetInsertIndex instead. The size is removed first
                                        // because that path adds it again.
                                        if (!added)
                                        {
                                            DecrementTotalSize(item);
                                            AddItem(item);
                                        }
                                    }
                                    else if (obj.PercentComplete == 100 && _ispriority)
                                    {
                                        //lock in case a requeue is being performed whilst we are trying to
                                        //remove the item from the queue...
                                        if (_queue.Contains(item))
                                        {
                                            // When a priority transfer finishes, any copy of it
                                            // still waiting in the main queue or requeue is
                                            // removed so it is not sent twice. Each removal raises
                                            // the removed event.
                                            lock (_syncroot)
                                            {
                                                _queue.Remove(item);
                                            }

                                            if (OnItemRemovedFromQueue != null) OnItemRemovedFromQueue(obj);
                                        }

                                        if (_requeue.Contains(item))
                                        {
                                            lock (_syncroot)
                                            {
                                                _requeue.Remove(item);
                                            }

                                            if (OnItemRemovedFromQueue != null) OnItemRemovedFromQueue(obj);
                                        }
                                    }
                                }
                            }
                        }

                    }

                    catch (AuthenticationException)
                    {
                        // By this point the inner finally has already completed the item and
                        // cleared _current, so an authentication failure only stops the loop from
                        // re-signalling itself.
                        _event.Reset();
                    }
                    catch (OfflineException)
                    {
                        // Going offline marks the queue as having errors and fails the transfer
                        // with a connection reason. The item is not put back in any list.
                        LogEvent("Transfer queue going offline");
                        _event.Reset();
                        _haserrors = true;
                        var obj = item as IDataTransferObject;
                        if (obj != null) obj.Fail(TransferFailedReason.Connection);
                    }
                    catch (SocketException se)
                    {
                        // The item goes straight back to the front of the main queue without the
                        // added event. Its size was never removed at dequeue, so TotalSize stays
                        // correct.
                        LogEvent("Transfer queue socket exception:\r\n" + se.Message);
                        if (!_ispriority)
                        {
                            lock (_syncroot)
                            {
                                _queue.Insert(0, item);
                            }
                        }
                    }
                    catch (TransmissionAbortedException)
                    {
                        // The item is failed and moved to the requeue. Priority items skip the
                        // size decrement because AddItemNext never added their size to TotalSize.
                        LogEvent("HasErrors due to TransmissionAbortedException");
                        var obj = item as IDataTransferObject;
                        if (obj != null) obj.Fail(TransferFailedReason.Connection);
                        lock (_syncroot)
                        {
                            if (!_requeue.Contains(item))
                            {
                                // Its size is counted again when the requeue drains back through InsertItem.
                                if (!_ispriority) DecrementTotalSize(item);
                                _requeue.Add(item);
                            }
                        }
                        _haserrors = true;
                    }
                    catch (TransmissionFailedException)
                    {
                        // Handled like an aborted transmission, but failed with the Unknown
                        // reason.
                        LogEvent("HasErrors due to TransmissionFailedException");
                        var obj = item as IDataTransferObject;
                        if (obj != null) obj.Fail(TransferFailedReason.Unknown);
                        lock (_syncroot)
                        {
                            if (!_requeue.Contains(item))
                            {
                                // Its size is counted again when the requeue drains back through InsertItem.
                                if (!_ispriority) DecrementTotalSize(item);
                                _requeue.Add(item);
                            }
                        }
                        _haserrors = true;
                    }
                    catch (Exception e)
                    {
                        // Any other error is logged on both the queue and the item, which is
                        // marked failed and requeued. Setting the event lets the worker continue
                        // at once.
                        LogEvent(e.ToString());
                        item.LogEvent("Error in ThreadProc: " + e.Message);
                        item.TransmissionFail(FailureReason.None, e.ToString(), false);
                        var obj = item as IDataTransferObject;
                        if (obj != null) obj.Fail(TransferFailedReason.Unknown);

                        lock (_syncroot)
                        {
                            if (!_requeue.Contains(item))
                            {
                                // Its size is counted again when the requeue drains back through InsertItem.
                                if (!_ispriority) DecrementTotalSize(item);
                                _requeue.Add(item);
                            }
                        }
                        _event.Set();
                        _haserrors = true;
                    }
                    finally
                    {
                        var dto = item as IDataTransferObject;
                        if (dto != null) dto.Fail(TransferFailedReason.Unknown);
                        bool requeued = false;
                        try
                        {
                            // finally...
                            if (_priorityqueue.Count == 0 && _queue.Count == 0 && _informationobjects.Count == 0)
                            {
                                // The requeue is merged only when the priority, main and
                                // information lists are all empty. Each item goes in at index
                                // Count - 1, so with an empty queue, X then Y give [Y, X].
                                // Prioritize then re-sorts the whole queue anyway.
                                if (_requeue.Count > 0)
                                {
                                    // only proceeds if the queue is empty and there are requeued
                                    // items on the render isn't rendered with stale information
                                    // in conjunction with a tree that timed out etc..
                                    requeued = true;
                                    lock (_syncroot)
                                    {
                                        foreach (var syncObject in _requeue)
                                        {
                                            InsertItem(syncObject, _queue.Count - 1);
                                        }
                                        _requeue.Clear();
                                    }

                                    Prioritize();
                                }
                            }

                            // finished transfers, call event..
                            if (OnFinishedTransfers != null && _queue.Count == 0)
                                OnFinishedTransfers(_haserrors, item);

                            // The finished event just above fires after every pass that leaves the
                            // main queue empty. After a requeue merge the event is reset, so
                            // requeued work waits up to 15 seconds before it is retried.
                            if ((_queue.Count > 0 || _priorityqueue.Count > 0) && !requeued)
                            {
                                _event.Set();
                            }
                            else
                            {
                                _event.Reset();
                            }

                        }
                        catch (Exception invalOpsException)
                        {
                            // Errors during the merge or the finished event are written only to
                            // the debug output, so the loop goes on.
                            Debug.WriteLine("Error requeing items:");
                            Debug.WriteLine(invalOpsException);
                        }
                    }
                }
                catch (Exception t)
                {
                    // The outermost catch logs anything that escaped, so one bad pass does not end
                    // the worker while Running is still true.
                    _usersession.LogEvent(this, t.ToString());
                }
            }

            // The worker closes its own wait object on exit, which is why Start always creates a
            // new one.
            if (_event != null)
            {
                _event.Close();
            }
            _event = null;
        }

        /// <summary>
        /// Subtracts the item's size from TotalSize by raising the removed event. External
        /// subscribers also see that event even though the item is only being moved between lists.
        /// </summary>
        private void DecrementTotalSize(SyncObject obj)
        {
            var dataobj = obj as IDataTransferObject;
            if (dataobj != null && OnItemRemovedFromQueue != null) OnItemRemovedFromQueue(dataobj);
        }

        /// <summary>
        /// Gets the index of the object which indicates a higher priority
        /// </summary>
        /// <param name="obj">The object to check priority of</param>
        /// <returns></returns>
        private int GetInsertIndex(IDataTransferObject obj)
        {
            // Finds the insertion index in the main queue. A null or non-data item gives
            // int.MinValue (front), an unranked extension gives int.MaxValue (end), and an empty
            // queue gives 0. For a single item, the raw Compare result is returned and InsertItem
            // clamps it.
            try
            {
                if (obj == null) return int.MinValue;
                if (!ExtensionIsSupported(obj)) return int.MaxValue;
                int q = _queue.Count;
                if (q == 0)
                {
                    return 0;
                }
                if (q == 1)
                {
                    return Compare(obj, _queue[0]);
                }
                // The search starts in the middle, with max as the upper bound. Moving left halves
                // mid toward 0, and moving right steps halfway toward max.
                int mid = q / 2;
                int max = q;
                while (mid >= 0 && mid < _queue.Count)
                {
                    int comparisonResult = Compare(obj, _queue[mid]);
                    if (comparisonResult == 0)
                    {
                        return mid;
                    }
                    else if (comparisonResult < 0)
                    {
                        // For ranks [1, 3, 5, 7] and a new item of rank 4: mid=2 holds 5, which is
                        // greater, so max=2 and mid=1. Position 1 holds 3, which is smaller, and
                        // max - mid is 1, so comparing with position 2 returns 2.
                        max = mid;
                        if (mid == 0)
                        {
                            return 0;
                        }
                        if (mid == 1)
                        {
                            mid = 0;
                        }
                        else
                        {
                            mid /= 2;
                        }
                    }
                    else if (comparisonResult > 0)
                    {
                        // An item that ranks after the last element is appended.
                        if (mid == _queue.Count - 1)
                        {
                            return int.MaxValue;
                        }
                        if (max - mid == 0)
                        {
                            return mid + 1;
                        }
                        // When the bounds are adjacent, one more comparison with max decides
                        // between inserting at max and at max + 1.
                        if (max - mid == 1)
                        {
                            comparisonResult = Compare(obj, _queue[max]);
                            if (comparisonResult <= 0)
                            {
                                return max;
                            }
                            return max+1;
                        }
                        mid += (max - mid) / 2;
                    }
                }
                return mid;
            }
            catch (Exception e)
            {
                LogEvent(e.ToString());
                return int.MaxValue;
            }
        }

        private bool ExtensionIsSupported(IDataTransferObject obj)
        {
            // GetExtensionSafe can yield null, which counts as unsupported and sends the item to
            // the end of the queue.
            var x = obj.Path.GetExtensionSafe();
            return x != null && SynchronisationHandler.PriorityExts.ContainsKey(x);
        }

        /// <summary>
        /// Redorders the file priority based on the file priorities specified in the 
        /// synchronisation settings..
        /// </summary>
        public void Prioritize()
        {
            // Returns early when nothing is queued, when offline or when stopped, but the finally
            // block still raises OnPrioritizeComplete on every path.
            try
            {
                if ((_queue.Count == 0 && _requeue.Count == 0) || IsOffline || !Running)
                {
                    return;
                }

                // Requeued items are appended through InsertItem, which can also soft-abort the
                // running transfer if one of them outranks it.
                if (_requeue.Count > 0)
                {
                    //Dequeue the requeue... basically, while the priority queue was either in progress or 
                    //scheduled to work at a later time..
                    lock (_syncroot)
                    {
                        // Appended through InsertItem, which counts each size in TotalSize again.
                        foreach (var syncObject in _requeue)
                        {
                            InsertItem(syncObject, _queue.Count);
                        }
                        _requeue.Clear();

                        // After a large requeue, its storage is cut back to DEFAULT_QUEUE_SIZE.
                        if (_requeue.Capacity > DEFAULT_QUEUE_SIZE)
                        {
                            _requeue.Capacity = DEFAULT_QUEUE_SIZE;
                        }
                    }
                }
                var filenamequeue = new List<string>(_queue.Count);
                lock (_syncroot)
                {
                    // The queue is sorted with this class as IComparer<SyncObject>. List.Sort is
                    // not stable, so items of equal rank can change their relative order.
                    _queue.Sort(this);

                    if (_queue.Capacity > _queue.Count + DEFAULT_QUEUE_SIZE)
                    {
                        _queue.Capacity = _queue.Count + DEFAULT_QUEUE_SIZE;
                    }

                    filenamequeue.AddRange(from dataObj in _queue.OfType<IDataTransferObject>()
                                           select _usersession.SystemTools.UnicodePathTools.GetFileName(dataObj.Path));
                }
                var filenames = filenamequeue.ToArray();

            
                // No soft abort while priority work is pending or running, because the worker
                // serves the priority list first anyway.
                if (_priorityqueue.Count > 0 || _ispriority) return;

                lock (_syncroot)
                {
                    if (CurrentTransfer != null && _queue.Count > 0 && _queue[0] != null)
                    {
                        //We definately have an item that is higher priority...
                        if (Compare(_queue[0], CurrentTransfer) < 0)
                        {
                            CurrentTransfer.SoftAbort(true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogEvent(e.ToString());
            }
            finally
            {
                try
                {
                    if (OnPrioritizeComplete != null) OnPrioritizeComplete();
                }
                catch (Exception e2)
                {
                    LogEvent(e2.ToString());
                }
            }
        }

        private void LogEvent(string evt)
        {
            // Does nothing without a session or a message, so logging calls need no guards of
            // their own.
            if (_usersession == null || evt == null) return;
            _usersession.LogEvent(this, evt);
        }

        private bool CanTransferNow()
        {
            return true;
        }

        #endregion

        #region IComparer Members

        /// <summary>
        /// Comparator for two extension strings (i.e *.jpg v *.doc)
        /// </summary>
        /// <param name="x">*.ext1</param>
        /// <param name="y">*.ext2</param>
        /// <returns>Returns less than 0 if x is less than y, 0 if they are equal and greater than 0 if x is greater than y</returns>
        public int Compare(String x, String y)
        {
            // Ranks by extension through PriorityExts, where a lower rank is sent earlier.
            // Unranked extensions get int.MaxValue. If jpg has rank 1 and doc has rank 4,
            // comparing jpg with doc gives -3, so jpg sorts first.
            var xExt = x.GetExtensionSafe();
            var yExt = y.GetExtensionSafe();
            if (SyncObject.StringsMatch(xExt,yExt)) return 0;
            var iX = -1;
            var iY = -1;

            if (xExt != null && SynchronisationHandler.PriorityExts.ContainsKey(xExt))
            {
                iX = SynchronisationHandler.PriorityExts[xExt];
            }

            if (yExt != null && SynchronisationHandler.PriorityExts.ContainsKey(yExt))
            {
                iY = SynchronisationHandler.PriorityExts[yExt];
            }

            if (iX == -1) iX = int.MaxValue;
            if (iY == -1) iY = int.MaxValue;

            return (iX - iY);
        }
        
        /// <summary>
        /// Comparator for two dataobjects, compares based on priority extension order..
        /// </summary>
        /// <param name="x">dataobject to compare to</param>
        /// <param name="y">dataobject to compare against</param>
        /// <returns>Returns less than 0 if x is less than y, 0 if they are equal and greater than 0 if x is greater than y</returns>
        public int Compare(object x, object y)
        {
            // Objects that are not SyncObject become null and are ordered by the null rules of the
            // typed overload.
            SyncObject a = (x as SyncObject);
            SyncObject b = (y as SyncObject);

            int result = Compare(a, b);
            return result;
        }

        #endregion

        #region ILogName Members

        public string LogName
        {
            get { return LOGNAME; }
        }

        #endregion

        #region IComparer<DataTransferObject> Members

        /// <summary>
        /// Comparator for two dataobjects, compares based on priority extension order..
        /// </summary>
        /// <param name="x">dataobject to compare to</param>
        /// <param name="y">dataobject to compare against</param>
        /// <returns>Returns less than 0 if x is less than y, 0 if they are equal and greater than 0 if x is greater than y</returns>
        public int Compare(SyncObject x, SyncObject y)
        {
            // If either side is not a data transfer, the same direction gives 0, a Sync item comes
            // before anything else, and then an Information item does. A Sync item against an Up
            // data transfer gives -1. Two data transfers are ranked by extension, as in the string
            // overload.
            IDataTransferObject dataObjX = x as IDataTransferObject;
            IDataTransferObject dataObjY = y as IDataTransferObject;

            if (dataObjX == null || dataObjY == null) 
                return x != null && y != null && x.Direction == y.Direction
                           ? 0
                           : (x != null && x.Direction == SyncDirection.Sync
                                  ? -1
                                  : (y != null && y.Direction == SyncDirection.Sync
                                         ? 1
                                         : (x != null && x.Direction == SyncDirection.Information
                                                ? -1
                                                : (y != null && y.Direction == SyncDirection.Information ? 1 : 0))));
                
            var xExt = dataObjX.Path.GetExtensionSafe();
            var yExt = dataObjY.Path.GetExtensionSafe();
            if (SyncObject.StringsMatch(xExt,yExt)) return 0;
            var iX = -1;
            var iY = -1;

            if (xExt != null && SynchronisationHandler.PriorityExts.ContainsKey(xExt))
            {
                iX = SynchronisationHandler.PriorityExts[xExt];
            }

            if (yExt != null && SynchronisationHandler.PriorityExts.ContainsKey(yExt))
            {
                iY = SynchronisationHandler.PriorityExts[yExt];
            }

            if (iX == -1) iX = int.MaxValue;
            if (iY == -1) iY = int.MaxValue;

            return (iX - iY);
        }

        #endregion

    }
}
