/*
 * Runs one background worker thread that sends sync objects through a socket client. It draws from
 * a last-in, first-out priority stack, an upload queue, a download queue and a retry queue. The
 * Add methods route each object by direction, drop duplicate up and down items and signal a wait
 * object. The worker wakes on that signal or after 15 seconds, takes one item and sends it, and on
 * failure routes the item to the retry queue or the stack according to the exception type. Start
 * creates the wait object and returns only once the loop is running. Stop writes pending
 * identifiers to the metadata handler, empties all four queues and joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Threading;
using Gardalia.Common;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Objects.Messages;
using Gardalia.Objects.Security;
using Gardalia.Objects.Sync;
using Gardalia.SocketClient;
using Metadata.Core.Handler;
using Metadata.Core.Interfaces;
using Metadata.Core.Extensions;
using Metadata.Core.TreeStructures;
using Timer = System.Timers.Timer;

namespace Gardalia.Synchronisation.Queues
{
    /// <summary>
    /// Client communication queue handler.
    /// </summary>
    public class CommunicationQueue : IRunnable, ILogName
    {
        #region Constants

        public const string LOGNAME = "CommunicationQueue";
        /// <summary>
        /// When an item's SendCount reaches this value, the worker resets the count and parks the
        /// item in the retry queue instead of sending it. A TransmissionFailedException does not
        /// reset the count, so failures of that kind accumulate toward this limit.
        /// </summary>
        public const int MAX_SEND_ATTEMPTS = 15;
        const int MAX_WAIT = 40; // seconds until a noop is sent if idle.
        /// <summary>
        /// With CanIdle set, a noop is chosen ahead of every queue once this many seconds have
        /// passed since the last noop pass.
        /// </summary>
        const int MAX_NOOP_WAIT = 300; //5 minutes
        const int MAX_OFFLINE_WAIT = 300; //5 minutes - If we are offline for this long, we send a quick message to see if we are back online.
        /// <summary>
        /// Initial capacity of the three HashQueues and of the lists built by MoveRequeueItems and
        /// Flush; it is not a limit.
        /// </summary>
        const int DEFAULT_QUEUE_SIZE = 32;

        #endregion

        #region Events

        public event AuthenticationRequiredEvent OnAuthenticationRequired;
        public event AuthenticationFailEvent OnAuthenticationFail;
        public event ControlCommandEvent OnControlCommand;
        public event SyncingItemEvent OnBeginSyncingItem;
        public event SyncingItemEvent OnEndSyncingItem;
        public event EnteringOfflineModeEvent OnEnteringOfflineMode;
        public event EnteringOnlineModeEvent OnEnteringOnlineMode;
        public event PreProcessReQueuedItemsEvent OnPreProcessReQueuedItems;
        /// <summary>
        /// Raised by the Add methods and Clear on whichever thread calls them, including the worker
        /// when it feeds retry items back; ReQueueItem and the worker's dequeues do not raise it.
        /// </summary>
        public event CommsQueueCountChangedEvent OnQueueCountChanged;
        /// <summary>
        /// Raised with HasErrors and the processed item after a download item, once neither the
        /// download queue nor the retry queue holds download work.
        /// </summary>
        public event FinishedDownSyncEvent OnFinishedDownSync;

        #endregion

        #region Fields

        #region Locks

        /// <summary>
        /// Each lock guards the queue it is named after, and _startLock serializes Start and Stop.
        /// Contains takes the same lock as the enqueue that follows it but releases it in between.
        /// </summary>
        readonly object _downQueueSyncLock = new object();
        readonly object _priorityQueueSyncLock = new object();
        readonly object _reQueueSyncLock = new object();
        readonly object _startLock = new object();
        readonly object _upQueueSyncLock = new object();

        #endregion

        private readonly SocketClient.SocketClient _comms; // SocketClient
        /// <summary>
        /// Holds items whose direction is neither Up nor Down, items pushed by the Next methods and
        /// items retried after socket errors; it is served before the other queues.
        /// </summary>
        private readonly Stack<SyncObject> _priorityqueue = new Stack<SyncObject>();
        private readonly HashQueue<SyncObject> _downqueue; // Download Queue
        /// <summary>
        /// Failed items wait here until the worker re-adds them through AddItem, which happens when
        /// it finds the main queues empty while online and not in a pre-sync. During a pre-sync,
        /// MoveRequeueItems drains them instead.
        /// </summary>
        private readonly HashQueue<SyncObject> _requeue; // Failed Queue
        /// <summary>
        /// Created in Start and closed and nulled when the worker exits, hence the null checks in
        /// the Add methods; an Add before Start still enqueues but signals nothing.
        /// </summary>
        private IWaitObject _resetEvent; // Thread safe reset event for pausing.
        private readonly HashQueue<SyncObject> _upqueue; // Upload Queue
        private readonly IUserSession _usersession; // User session reference
        private Thread _commsThread;
        private ICommunicationObject _currentitem; // Current item being processed
        private bool _haserrors;
        private volatile bool _inprocess;
        private bool _ispresync;
        private volatile bool _paused;
        /// <summary>
        /// Set when a Down item enters the retry queue; it is cleared only when the worker drains
        /// that queue back into the main queues.
        /// </summary>
        private volatile bool _requeueddowns;
        private volatile bool _running;
        private DateTime _lastsend = DateTime.Now;
        /// <summary>
        /// MinValue marks that no noop has been sent yet; each noop pass restamps it.
        /// </summary>
        private DateTime _lastnoopsend = DateTime.MinValue;
        /// <summary>
        /// Starts signalled, so WaitForStop returns at once before the first Start; Start resets it
        /// and Stop sets it again.
        /// </summary>
        private ManualResetEvent _stopped = new ManualResetEvent(true);
        private volatile ManualResetEvent _threadStarted;

        /// <summary>
        /// Direction flag
        /// </summary>
        private volatile bool _up;

        #endregion

        #region Properties

        /// <summary>
        /// When true, the worker sends noop objects on idle and on the MAX_NOOP_WAIT interval; when
        /// false, an idle worker closes the connection instead.
        /// </summary>
        public bool CanIdle { get; set; }
        public bool RequeuedDownSyncs { get { return _requeueddowns; } }
        public bool Paused { get { return _paused; } set { _paused = value; } }
        public bool InProcess { get { return _inprocess; } }
        public bool IsOffline { get { return _comms.OfflineMode; } }
        public ICommunicationObject CurrentItem { get { return _currentitem; } }
        public int ItemCount { get { return _upqueue.Count + _downqueue.Count + _priorityqueue.Count; } }
        public int DownCount { get { return _downqueue.Count; } }
        public int UpCount { get { return _upqueue.Count; } }
        /// <summary>
        /// Set true by Stop when queued items are discarded, by any OfflineException during a send
        /// and by an aborted Sync send; it is cleared only by ResetErrors or this setter.
        /// </summary>
        public bool HasErrors { get { return _haserrors; } set { _haserrors = value; } }
        public bool IsPreSync { get { return _ispresync; } set { _ispresync = value; } }
        public bool Running { get { return _running; } }

        public string LogName { get { return LOGNAME; } }

        #endregion

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="session">UserSession</param>
        /// <param name="encrypt">Enable encryption</param>
        public CommunicationQueue(IUserSession session, bool encrypt)
        {
            _usersession = session;

            _upqueue = new HashQueue<SyncObject>(DEFAULT_QUEUE_SIZE);
            _downqueue = new HashQueue<SyncObject>(DEFAULT_QUEUE_SIZE);
            _requeue = new HashQueue<SyncObject>(DEFAULT_QUEUE_SIZE);

            // Address, port and the transfer-encryption flag come from session config. The encrypt
            // argument is independent of that flag and only decides whether an Encryption object
            // is attached.
            _comms = new SocketClient.SocketClient(session.Config.ServerAddress, session.Config.ServerPort, session.SystemTools);
            _comms.EncryptTransfers = session.Config.EncryptTransfers;
            _comms.ProxyType = _usersession.Config.ProxyType;

            // Proxy credentials are copied only when a proxy type is configured; otherwise the
            // client keeps its own values.
            if (_usersession.Config.ProxyType != ProxyType.None)
            {
                _comms.ProxyPassword = _usersession.Config.ProxyPassword;
                _comms.ProxyPort = _usersession.Config.ProxyPort;
                _comms.ProxyServer = _usersession.Config.ProxyAddress;
                _comms.ProxyUsername = _usersession.Config.ProxyUsername;
            }

            if (encrypt)
                _comms.Encryption = new Encryption();

            // Socket client events are relayed through this class's events; authentication
            // completion is handled here by fetching account data.
            _comms.OnAuthenticationRequired += CommsOnAuthenticationRequired;
            _comms.OnAuthenticationComplete += CommsOnAuthenticationComplete;
            _comms.OnAuthenticationFail += CommsOnAuthenticationFail;

            _comms.OnControlCommand += CommsOnControlCommand;
            _comms.OnEnteringOnlineMode += CommsOnEnteringOnlineMode;
            _comms.OnEnteringOfflineMode += CommsOnEnteringOfflineMode;

            _running = false;
        }

        /// <summary>
        /// Applies the configured transfer encryption setting to the socket client.
        /// </summary>
        public void UpdateEncryption()
        {
            if (_usersession.Config.EncryptTransfers != _comms.EncryptTransfers)
                _comms.EncryptTransfers = _usersession.Config.EncryptTransfers;
        }

        /// <summary>
        /// Forces the socket to go into online mode.
        /// </summary>
        public void ForceOnlineMode()
        {
            _comms.EnsureOnline();
        }

        /// <summary>
        /// Sets the encryption for the comms queue.
        /// </summary>
        /// <param name="enc">IEncryption object. Set to null to disable.</param>
        public void SetEncryption(IEncryption enc)
        {
            _comms.Encryption = enc;
        }

        /// <summary>
        /// Resets error flag and count
        /// </summary>
        public void ResetErrors()
        {
            _haserrors = false;
        }

        /// <summary>
        /// Adds an item to the queue and wakes up the queue handler.
        /// </summary>
        /// <param name="obj"></param>
        public void AddItem(SyncObject obj)
        {
            // Up and Down items are queued only if they are absent from both their own queue and
            // the retry queue; a duplicate returns before signalling or raising the count event.
            // Every other direction is pushed onto the priority stack without a duplicate check.
            if (obj.Direction == SyncDirection.Down || obj.Direction == SyncDirection.Up)
            {
                if (obj.Direction == SyncDirection.Down && !Contains(_downqueue, obj, _downQueueSyncLock) && !Contains(_requeue, obj, _reQueueSyncLock))
                    lock (_downQueueSyncLock)
                        _downqueue.Enqueue(obj);
                else if (obj.Direction == SyncDirection.Up && !Contains(_upqueue, obj, _upQueueSyncLock) && !Contains(_requeue, obj, _reQueueSyncLock))
                    lock (_upQueueSyncLock)
                        _upqueue.Enqueue(obj);
                else
                    return;
            }
            else
                lock (_priorityQueueSyncLock)
                    _priorityqueue.Push(obj);

            if (_resetEvent != null)
                _resetEvent.Set();

            if (OnQueueCountChanged != null)
                OnQueueCountChanged(this);
        }


        /// <summary>
        /// Adds an item to the queue, without checking for duplicates.
        /// </summary>
        /// <param name="obj">SyncObject</param>
        public void AddItemNoChecks(SyncObject obj)
        {
            // Same routing as AddItem but without the Contains checks against the target queue and
            // the retry queue; it always signals and raises the count event.
            if (obj.Direction == SyncDirection.Down )
                lock (_downQueueSyncLock)
                    _downqueue.Enqueue(obj);
            else if (obj.Direction == SyncDirection.Up )
                lock (_upQueueSyncLock)
                    _upqueue.Enqueue(obj);
            else
                lock (_priorityQueueSyncLock)
                    _priorityqueue.Push(obj);

            if (_resetEvent != null)
                _resetEvent.Set();

            if (OnQueueCountChanged != null)
                OnQueueCountChanged(this);
        }

        /// <summary>
        /// Adds an item to the retry queue.
        /// </summary>
        /// <param name="obj"></param>
        public void ReQueueItem(SyncObject obj)
        {
            // Skips objects already in the retry queue. It neither signals the worker nor raises
            // the count event, so retry items come back only when the worker drains the retry
            // queue.
            if (!Contains(_requeue, obj, _reQueueSyncLock))
                lock (_reQueueSyncLock)
                    _requeue.Enqueue(obj);

            if (obj.Direction == SyncDirection.Down)
                _requeueddowns = true;
        }

        public void AddItemNext(SyncObject obj)
        {
            // Pushed on top of the stack regardless of direction or duplicates, so it is the next
            // item popped unless something is pushed after it.
            lock (_priorityQueueSyncLock)
                _priorityqueue.Push(obj);

            if (_resetEvent != null)
                _resetEvent.Set();

            if (OnQueueCountChanged != null)
                OnQueueCountChanged(this);
        }

        /// <summary>
        /// Adds a batch of SyncObjects.
        /// </summary>
        /// <param name="objs">SyncObject array</param>
        public void AddItemBatch(SyncObject[] objs)
        {
            // Uses the same per-item routing and duplicate rules as AddItem; a skipped duplicate
            // moves on to the next object without signalling.
            foreach (SyncObject obj in objs)
            {
                if ((obj.Direction == SyncDirection.Down || obj.Direction == SyncDirection.Up))
                {
                    if (obj.Direction == SyncDirection.Down && !Contains(_downqueue, obj, _downQueueSyncLock) && !Contains(_requeue, obj, _reQueueSyncLock))
                        lock (_downQueueSyncLock)
                            _downqueue.Enqueue(obj);
                    else if (obj.Direction == SyncDirection.Up && !Contains(_upqueue, obj, _upQueueSyncLock) && !Contains(_requeue, obj, _reQueueSyncLock))
                        lock (_upQueueSyncLock)
                            _upqueue.Enqueue(obj);
                    else
                        continue;
                }
                else
                    lock (_priorityQueueSyncLock)
                        _priorityqueue.Push(obj);

                // Raises a count change per added item and wakes the worker.
                if (_resetEvent != null)
                    _resetEvent.Set();

                if (OnQueueCountChanged != null)
                    OnQueueCountChanged(this);
            }
        }

        /// <summary>
        /// Adds a batch of sync objects to the top of the priority queue
        /// that must be actioned immediately.
        /// </summary>
        /// <param name="objs">SyncObject array</param>
        public void AddItemBatchNext(SyncObject[] objs)
        {
            // Pushing from the last element down leaves objs[0] on top. For [A, B, C] the pushes
            // are C, B, A, and the worker pops A, B, C in array order.
            lock (_priorityQueueSyncLock)
                for (int i = objs.Length - 1; i >= 0; i--)
                    _priorityqueue.Push(objs[i]);

            if (_resetEvent != null)
                _resetEvent.Set();
            
            if (OnQueueCountChanged != null)
                OnQueueCountChanged(this);
        }

        /// <summary>
        /// Calls Complete on each ICompletable item in the up, down and priority queues before
        /// emptying them; the retry queue is left as it is. The count event is raised once at the
        /// end.
        /// </summary>
        public void Clear()
        {
            lock (_upQueueSyncLock)
            {
                foreach (SyncObject obj in _upqueue)
                {
                    var c = obj as ICompletable;

                    if (c != null)
                        c.Complete();
                }

                _upqueue.Clear();
            }

            lock (_downQueueSyncLock)
            {
                foreach (SyncObject obj in _downqueue)
                {
                    var c = obj as ICompletable;

                    if (c != null)
                        c.Complete();
                }

                _downqueue.Clear();
            }

            lock (_priorityQueueSyncLock)
            {
                foreach (SyncObject obj in _priorityqueue)
                {
                    var c = obj as ICompletable;
                    if (c != null)
                        c.Complete();
                }

                _priorityqueue.Clear();
            }

            if (OnQueueCountChanged != null)
                OnQueueCountChanged(this);
        }

        /// <summary>
        /// Removes all items from the retry queue during a pre-sync and
        /// returns them.
        /// </summary>
        public SyncObject[] MoveRequeueItems()
        {
            // Outside a pre-sync this returns an empty array and leaves the retry queue alone.
            if (!_ispresync)
                return new SyncObject[0];

            var items = new List<SyncObject>(DEFAULT_QUEUE_SIZE);

            lock (_reQueueSyncLock)
                while (_requeue.Count > 0)
                    items.Add(_requeue.Dequeue());

            return items.ToArray();
            
        }


        public void SetServer(string server, int port)
        {
            _comms.SetServer(server, port);
        }

        #region Threads

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        private void ThreadProc()
        {
            _usersession.SystemTools.SetThreadName("Communication Queue");

            // Set when a pass chooses a noop and cleared only after a Send completes. While it
            // stays true, the direction does not flip and each pass restamps _lastnoopsend.
            bool sendnoop = false;

            _running = true;

            _threadStarted.Set();

            while (_running)
                try
                {
                    // Waits for an Add signal or 15 seconds. The result is ignored, so a timeout
                    // runs the same selection as a signal.
                    _resetEvent.WaitOne(15000, false);

                    //Just skip the processing if we are offline.
                    if (_comms.OfflineMode || _paused)
                    {
                        // After more than MAX_OFFLINE_WAIT seconds offline since the last send,
                        // EnsureOnline is called to probe the connection and its result is logged.
                        // This repeats each pass until a send succeeds.
                        if (_comms.OfflineMode && (DateTime.Now - _lastsend).TotalSeconds > MAX_OFFLINE_WAIT)
                            LogEvent(string.Format("No message sent since {0}. EnsureOnline returned {1}", _lastsend, _comms.EnsureOnline()));

                        // Nothing is dequeued while offline or paused. Clearing the signal makes
                        // the next wait last up to 15 seconds unless an Add signals again.
                        _resetEvent.Reset();
                        continue;
                    }

                    SyncObject item = null;

                    // Selection order is a due noop, then the priority stack, then uploads on an
                    // up turn, then downloads, then the idle branch. The idle branch is reached
                    // only on an up turn, with the stack, upload queue and download queue all
                    // empty.
                    if (CanIdle && DateTimeExtensions.SecondsUntilNow(_lastnoopsend) > MAX_NOOP_WAIT)
                    {
                        sendnoop = true;
                        item = new NOOPObject(_usersession);
                    }
                    else if (_priorityqueue.Count > 0)
                    {
                        // Count is checked again under the lock because Clear or Stop may empty
                        // the queue after the unlocked check.
                        lock (_priorityQueueSyncLock)
                            if (_priorityqueue.Count > 0)
                                item = _priorityqueue.Pop();
                    }
                    else if (_up && _upqueue.Count > 0)
                    {
                        lock (_upQueueSyncLock)
                            if (_upqueue.Count > 0)
                                item = _upqueue.Dequeue();
                    }
                    else if (_downqueue.Count > 0)
                    {
                        lock (_downQueueSyncLock)
                            if (_downqueue.Count > 0)
                                item = _downqueue.Dequeue();
                    }
                    else if (_up && _upqueue.Count == 0)
                    {
                        //If we haven't sent anything for less than 40 seconds, don't send the NOOP
                        if ((DateTime.Now - _lastsend).TotalSeconds < MAX_WAIT)
                        {
                            _resetEvent.Reset();
                            continue;
                        }

                        if (CanIdle)
                        {
                            sendnoop = true;
                            item = new NOOPObject(_usersession);
                        }
                        else
                        {
                            // With idling disabled, the connection is closed once MAX_WAIT seconds
                            // pass with nothing to send.
                            _comms.Close();
                            _resetEvent.Reset();
                            continue;
                        }
                    }

                    // Each non-noop pass flips the turn, even when no item was found, so uploads
                    // and downloads alternate. With _up false and only uploads waiting, this pass
                    // finds nothing and the next one takes an upload.
                    if (!sendnoop)
                        _up = !_up;
                    else
                        _lastnoopsend = DateTime.Now;

                    if (item == null)
                        continue;

                    // Cleared before sending, so an Add during the send sets it again and the
                    // worker rechecks the queues right after.
                    _resetEvent.Reset();


                    try
                    {
                        _inprocess = true;

                        // After too many attempts the count is reset and the item is parked in the
                        // retry queue; the continue still runs the outer finally.
                        if (item.SendCount >= MAX_SEND_ATTEMPTS)
                        {
                            item.ResetSendCount();
                            ReQueueItem(item);
                            continue;
                        }

                        item.IncrementSend();

                        try
                        {
                            // Items without a message are not sent. The signal is set so the
                            // worker moves straight on, and the finally below still completes the
                            // item and sleeps.
                            if (item.Message != null)
                            {
                                if (OnBeginSyncingItem != null)
                                    OnBeginSyncingItem(this, item);

                                _currentitem = item;

                                _comms.Send(item);
                                sendnoop = false;

                                _lastsend = DateTime.Now;
                            }
                            else
                                _resetEvent.Set();
                        }
                        catch (TransmissionAbortedException)
                        {
                            // Aborted or offline Sync items mark the queue as errored. The
                            // exception is rethrown to the outer handlers, which decide on
                            // requeueing.
                            if (item.Direction == SyncDirection.Sync)
                                _haserrors = true;

                            throw;
                        }
                        catch (OfflineException)
                        {
                            if (item.Direction == SyncDirection.Sync)
                                _haserrors = true;

                            throw;
                        }
                        finally
                        {
                            // Runs whether or not the send succeeded. It completes the item,
                            // sleeps the busy delay only if a message was sent while the machine
                            // is busy and the idle delay otherwise, then clears the current item
                            // and raises the end event.
                            if (item is ICompletable)
                                ((ICompletable)item).Complete();

                            if (_currentitem != null && _usersession.IdleState == MachineIdleState.Busy)
                                Thread.Sleep(_usersession.Config.BusyCommsDelay);
                            else
                                Thread.Sleep(_usersession.Config.IdleCommsDelay);

                            _currentitem = null;

                            if (OnEndSyncingItem != null)
                                OnEndSyncingItem(this, item);
                        }
                    }
                    catch (AuthenticationException)
                    { _resetEvent.Reset(); }
                    catch (OfflineException)
                    {
                        // Requeues the item whatever its direction and marks errors; the send
                        // count is kept.
                        _resetEvent.Reset();

                        ReQueueItem(item);
                        _haserrors = true;
                    }
                    catch (SocketException)
                    {
                        // Socket errors reset the attempt count and push a requeueable item back
                        // on top of the stack, so it is retried next instead of waiting in the
                        // retry queue.
                        LogEvent("Requeuing due to SocketException");

                        item.ResetSendCount();
                        if (item.CanRequeue)
                            lock (_priorityQueueSyncLock)
                                _priorityqueue.Push(item);
                    }
                    catch (TransmissionAbortedException)
                    {
                        // Aborted transfers restart their attempt count; Sync items are never
                        // moved to the retry queue.
                        LogEvent("Requeuing due to TransmissionAbortedException");

                        item.ResetSendCount();

                        if (item.Direction != SyncDirection.Sync && item.CanRequeue)
                            ReQueueItem(item);
                    }
                    catch (TransmissionFailedException)
                    {
                        // Unlike the aborted case, the attempt count is not reset here.
                        LogEvent("Requeuing due to TransmissionFailedException");

                        if (item.Direction != SyncDirection.Sync && item.CanRequeue)
                            ReQueueItem(item);
                    }
                    catch (Exception e)
                    {
                        LogEvent("Exception while processing\r\n" + e);

                        item.TransmissionFail(FailureReason.None, e.ToString(), false);

                        if (item.Direction != SyncDirection.Sync && item.CanRequeue)
                            ReQueueItem(item);
                    }
                    finally
                    {
                        // Leaving the signal set while work remains makes the next wait return
                        // immediately.
                        if (_priorityqueue.Count > 0)
                            _resetEvent.Set();
                        else if (_upqueue.Count + _downqueue.Count > 0)
                            _resetEvent.Set();
                        else
                        {
                            // Retry items are fed back only while online; during a pre-sync they
                            // stay for MoveRequeueItems.
                            if (!_comms.OfflineMode)
                            {
                                if (_requeue.Count > 0)
                                    if (OnPreProcessReQueuedItems != null)
                                        OnPreProcessReQueuedItems(_requeue.Count);

                                //Don't requeue up and down failures during a pre-sync.
                                if(!_ispresync)
                                    lock (_reQueueSyncLock)
                                    {
                                        // Each item goes through AddItem, which routes it by
                                        // direction, skips items already in the up or down queue
                                        // and sets the signal.
                                        while (_requeue.Count > 0)
                                            AddItem(_requeue.Dequeue());

                                        _requeueddowns = false;
                                    }
                            }

                            // Clears the signal AddItem just set, so re-added retry items wait for
                            // the next Add or the 15-second timeout.
                            _resetEvent.Reset();
                        }

                        // Reports finished downloads after a Down item once neither the download
                        // queue nor the retry queue holds a Down item.
                        if (item.Direction == SyncDirection.Down && _downqueue.Count == 0)
                            if (!QueueContains(_requeue, SyncDirection.Down, _reQueueSyncLock))
                                if (OnFinishedDownSync != null)
                                    OnFinishedDownSync(HasErrors, item);

                        _inprocess = false;
                    }
                }
                catch (Exception e)
                {
                    _usersession.LogEvent(this, e.ToString());
                }
            
            // Reached after Stop clears _running. The wait object is closed and nulled, and the
            // next Start creates a new one.
            if(_resetEvent != null)
                _resetEvent.Close();

            _resetEvent = null;
        }

        #endregion

        #region HelperMethods
        

        private static bool QueueContains(IEnumerable<SyncObject> list, SyncDirection dir, object locker)
        {
            lock (locker)
            {
                var found = false;

                foreach (SyncObject obj in list)
                {
                    if (obj.Direction != dir)
                        continue;

                    found = true;
                    break;
                }

                return found;
            }
        }

        private void LogEvent(string evt)
        {
            if (_usersession == null || evt == null) return;

            _usersession.LogEvent(this, evt);
        }

        private static bool Contains(HashQueue<SyncObject> queue, SyncObject obj, object locker)
        {
            lock (locker)
                return queue.Contains(obj);
        }

        #endregion

        #region IStartable Members

        /// <summary>
        /// When authentication completes, runs the account exchange through the supplied request
        /// delegate: account first, then computer details, then settings.
        /// </summary>
        private void CommsOnAuthenticationComplete(GetAdditionalDataDelegate getAdditionalData)
        {
            Message msgAuth = getAdditionalData(new Message(MessageCode.GetAccount));

            //Lets get certain account-related news while we are here.
            if (msgAuth != null && msgAuth.Code == MessageCode.Account)
            {
                Message msgCompDet = getAdditionalData(new Message(MessageCode.SetComputerDetails, _usersession.GetComputerDetails()));
                Message msgAccSettings = getAdditionalData(new Message(MessageCode.GetAccountSettings));
       

                // Account data comes from the first element. Settings use the first settings
                // element plus an optional second element for the thumbnail, and fall back to
                // defaults and an empty thumbnail.
                var account = new Account(msgAuth.Data[0]);
              
                if (msgAccSettings != null && msgAccSettings.Code == MessageCode.AccountSettings)
                {
                    _usersession.SetAccount(account,
                                            new AccountSettings(msgAccSettings.Data[0]),
                                            msgAccSettings.Data.Length > 1 ? new ThumbnailData(msgAccSettings.Data[1]) : new ThumbnailData(0, new byte[0], null, null));
                }
                else
                    _usersession.SetAccount(account, new AccountSettings(), new ThumbnailData(0, new byte[0], null, null));
            }
        }

        private void CommsOnAuthenticationRequired(out LoginDetails logindetails)
        {
            logindetails = null;

            if (OnAuthenticationRequired == null)
                _comms.Close(); //we can't do any authentication!

            else
                OnAuthenticationRequired(out logindetails);
        }

        private void CommsOnAuthenticationFail(Message msg)
        {
            if (OnAuthenticationFail != null)
                OnAuthenticationFail(msg);
        }

        private void CommsOnControlCommand(Message message)
        {
            if (OnControlCommand != null)
                OnControlCommand(message);
        }

        private void CommsOnEnteringOnlineMode()
        {
            if (OnEnteringOnlineMode != null)
                OnEnteringOnlineMode();
        }

        private void CommsOnEnteringOfflineMode()
        {
            if (OnEnteringOfflineMode != null)
                OnEnteringOfflineMode();
        }

        public void Start()
        {
            lock (_startLock)
            {

                // Returns at once if the worker is already running. Otherwise it joins any
                // previous thread, which may still be finishing after Stop's 5-second join,
                // creates a fresh wait object and blocks until the new thread has set _running.
                if (_running) return;

                if (_commsThread != null)
                    _commsThread.Join();

                _resetEvent = _usersession.Factory.GetWaitObject(false);
                _commsThread = new Thread(ThreadProc) { IsBackground = true };
                _threadStarted = new ManualResetEvent(false);
                _commsThread.Start();
                _threadStarted.WaitOne();
                _threadStarted.Close();
                _threadStarted = null;

                // Arms _stopped so WaitForStop blocks until the next Stop.
                _stopped.Reset();
            }
        }

        public event Action<bool> OnComplete;

        /// <summary>
        /// Flushes all outstanding communication queue items into the metadata handler.
        /// </summary>
        public void Flush()
        {
            // Collects the unique identifiers of every pending item and hands them to the metadata
            // handler without changing the queues. The order is priority stack (only
            // ICommunicationObject items), then uploads, downloads and retries.
            var items = new List<string>(DEFAULT_QUEUE_SIZE);

            lock (_priorityQueueSyncLock)
                foreach (SyncObject item in _priorityqueue)
                    {
                        var commItem = item as ICommunicationObject;

                        if (commItem != null)
                            items.Add(commItem.UniqueIdentifier);
                    }

            lock (_upQueueSyncLock)
                foreach (SyncObject item in _upqueue)
                    items.Add(item.UniqueIdentifier);

            lock (_downQueueSyncLock)
                foreach (SyncObject item in _downqueue)
                    items.Add(item.UniqueIdentifier);

            lock (_reQueueSyncLock)
                foreach (SyncObject item in _requeue)
                    items.Add(item.UniqueIdentifier);
                
            _usersession.MetadataHandler.DumpDirtyIds(items);

        }

        private void Stop(object state)
        {
            try
            {
                Stop();
            }catch{}
        }

        public void Stop()
        {
            try
            {
 
                lock (_startLock)
                {

                    if (!_running) return;

                    if (_priorityqueue.Count + _upqueue.Count + _downqueue.Count > 0) //We're not uploading everything
                        _haserrors = true;

                    // Cleared before the queues are emptied, so the worker loop exits after its
                    // current pass.
                    _running = false;
                    
                    // Runs before the clears, so the identifiers of discarded items still reach
                    // the metadata handler.
                    Flush();
                    lock (_priorityQueueSyncLock)
                        _priorityqueue.Clear();

                    lock (_upQueueSyncLock)
                        _upqueue.Clear();

                    lock (_downQueueSyncLock)
                        _downqueue.Clear();

                    lock (_reQueueSyncLock)
                        _requeue.Clear();

                    LogEvent("Stopping communication queue");

                    if (_comms != null)
                    {
                        _comms.CloseDataPorts();
                        _comms.Close();
                    }

                    if (CurrentItem != null && CurrentItem is ICompletable)
                        ((ICompletable)CurrentItem).Abort();

                    // Wakes the worker from its wait so it sees _running is false; the join then
                    // waits at most 5 seconds.
                    if (_resetEvent != null)
                        _resetEvent.Set();


                    _commsThread.Join(5000);

                    LogEvent("Communication queue stopped");
                }

            }
            finally
            {
                // Set on every exit path, including the early return and exceptions.
                _stopped.Set();
            }
        }

        public void StopAsync()
        {

            ThreadPool.QueueUserWorkItem(Stop);

        }

        /// <summary>
        /// Waits until Stop finishes or 5 seconds pass; the caller is not told which happened.
        /// </summary>
        public void WaitForStop()
        {
            _stopped.WaitOne(5000, false);
        }

        #endregion
    }
}
