/*
 * Runs peer-to-peer file transfers. Downloads wait in a normal list and a priority list, and the
 * worker thread launched by Start takes one item at a time, priority first, holding it as the
 * current transfer while its Send runs. Uploads run on the caller's thread in DownloadData and are
 * tracked in their own list only while they send. Two separate lock objects guard the download
 * side and the upload side. Stop aborts running transfers, completes and records the items still
 * waiting, then wakes the worker and waits for it to end.
 */
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.SocketClient.Packets.Response;
using Gardalia.Synchronisation.DataTransfer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Gardalia.SocketClient.Packets.Request;
using Gardalia.Communications;
using Gardalia.SocketClient;
using Gardalia.Servers;

namespace Gardalia.Synchronisation.Queues
{
    public class P2PTransferQueue : IRunnable, ILogName
    {
        public const int MAXUPLOADS = 3;

        private IUserSession _usersession;
        private Thread _thread;
        /// <summary>
        /// Created in Start and closed in Stop. AddItem and AddItemNext set it to wake the worker
        /// thread, so it must exist before anything is queued.
        /// </summary>
        private IWaitObject _waitEvent;
        private ArrayList _queue;
        private ArrayList _priority;
        private ArrayList _uploads;
        /// <summary>
        /// The download the worker is sending now. It is null between items, and it is only set for
        /// items that implement IDirectTransferObject.
        /// </summary>
        private IDirectTransferObject _current;
        /// <summary>
        /// True while the current item came from the priority list. AddItemNext reads it so that a
        /// priority item never soft-aborts another priority item.
        /// </summary>
        private bool _ispriority;
        private bool _running = false;
        private object _downloadsyncroot = new object();
        private object _uploadsyncroot = new object();
        private int _uploadcount = 0;
        /// <summary>
        /// Starts signalled, is reset by Start, and is set at the end of every Stop(bool) call,
        /// even an early return. WaitForStop waits on it for at most five seconds.
        /// </summary>
        private ManualResetEvent _stopped = new ManualResetEvent(true);

        public P2PTransferQueue(IUserSession session)
        {
            _usersession = session;
            // The synchronized wrappers protect single calls only. Any Count-then-index sequence
            // still needs _downloadsyncroot or _uploadsyncroot.
            _queue = ArrayList.Synchronized(new ArrayList());
            _priority = ArrayList.Synchronized(new ArrayList());
            _uploads = ArrayList.Synchronized(new ArrayList());
        }

        public event SyncingLanTransferItemEvent OnBeginDownloadItem;
        public event SyncingLanTransferItemEvent OnEndDownloadItem;
        public event SyncingLanTransferItemEvent OnBeginUploadItem;
        public event SyncingLanTransferItemEvent OnEndUploadItem;

        public event P2PQueueCountChangedEvent OnQueueCountChanged;

        public string LogName
        {
            get { return "P2PTransferQueue"; }
        }

        public bool Paused { get; set; }

        public int UploadCount
        {
            get { return _uploadcount; }
        }

        public int ItemCount
        {
            get
            {
                lock (_downloadsyncroot)
                {
                    // Counts the running item as well. For example, 2 priority, 3 queued and one
                    // in progress gives 6.
                    return _priority.Count + _queue.Count + (_current == null ? 0 : 1);
                }
            }
        }

        public IDataTransferObject CurrentTransfer
        {
            get { return _current; }
        }

        public ArrayList Uploads
        {
            get
            {
                lock (_uploadsyncroot)
                {
                    // Returns a shallow copy, so callers can enumerate it while uploads are added
                    // or removed.
                    return (ArrayList)_uploads.Clone();
                }
            }
        }

        public SyncObject[] GetItems(int count)
        {
            SyncObject[] arr;
            lock (_downloadsyncroot)
            {
                // Copies at most count items, taken from the front of the normal queue only.
                // Priority items and the current item are left out. For example, count 10 with 4
                // queued gives an array of 4.
                arr = new SyncObject[_queue.Count < count ? _queue.Count : count];
                _queue.CopyTo(0, arr, 0, arr.Length);
            }
            return arr;
        }

        /// <summary>
        /// Serves a peer's request on the calling thread. The first element of data is parsed into
        /// DownloadDetails to get the file id for the P2PUpload. Returns the result of Send, or
        /// false if anything throws; the exception is logged.
        /// </summary>
        public bool DownloadData(byte[][] data, ref Stream stream, PeerInfo peer)
        {
            // Incremented before setup, so UploadCount includes uploads still being prepared. The
            // outer finally balances it.
            Interlocked.Increment(ref _uploadcount);
            try
            {
                DownloadDetails details = new DownloadDetails(data[0]);
                P2PUpload upload = new P2PUpload(_usersession, data, details.FileId, stream, peer);
                lock (_uploadsyncroot)
                {
                    _uploads.Add(upload);
                }

                if (OnBeginUploadItem != null)
                    OnBeginUploadItem(this, upload);
                
                // The inner finally removes the upload and raises the end event even when Send
                // throws. The exception then reaches the outer catch.
                try
                {
                    return upload.Send();
                }
                finally
                {
                    lock (_uploadsyncroot)
                    {
                        _uploads.Remove(upload);
                    }

                    if (OnEndUploadItem != null)
                        OnEndUploadItem(this, upload);
                }
            }
            catch (Exception ex)
            {
                _usersession.LogEvent(this, ex.ToString());
            }
            finally
            {
                Interlocked.Decrement(ref _uploadcount);
                // The stream is closed on every path, so the caller must not use it after this
                // returns.
                stream.Close();
            }
            return false;
        }

        /// <summary>
        /// If the queue is not running, the item is completed at once instead of being queued. The
        /// duplicate check looks only at the normal queue.
        /// </summary>
        public void AddItem(SyncObject obj)
        {
            if (_running == false)
            {
                if (obj is ICompletable)
                    ((ICompletable)obj).Complete();
            }
            else
            {
                lock (_downloadsyncroot)
                {
                    if (_queue.Contains(obj) == false)
                    {
                        _queue.Add(obj);
                        _waitEvent.Set();
                    }
                }

                if (OnQueueCountChanged != null)
                    OnQueueCountChanged(ItemCount);
            }
        }

        /// <summary>
        /// Unlike AddItem, this does no duplicate check. If a normal item is running, it is
        /// soft-aborted so the worker can move on to the priority list sooner.
        /// </summary>
        public void AddItemNext(SyncObject obj)
        {
            if (_running == false)
            {
                if (obj is ICompletable)
                    ((ICompletable)obj).Complete();
            }
            else
            {
                lock (_downloadsyncroot)
                {
                    _priority.Add(obj);
                    _waitEvent.Set();

                    if (_ispriority == false && _current != null)
                        _current.SoftAbort(true);
                }

                if (OnQueueCountChanged != null)
                    OnQueueCountChanged(ItemCount);
            }
        }

        /// <summary>
        /// Soft-aborts the current download if its identifier matches, and hard-aborts the first
        /// upload with that ID. Items still waiting in the lists are not removed.
        /// </summary>
        public void Abort(string uniqueidentifier, bool fromFilesystem)
        {
            lock (_downloadsyncroot)
            {
                if (_current != null && ((ICommunicationObject)_current).UniqueIdentifier == uniqueidentifier)
                    _current.SoftAbort(true);
            }
            lock (_uploadsyncroot)
            {
                foreach (P2PUpload upload in _uploads)
                {
                    if (upload.ID == uniqueidentifier)
                    {
                        upload.HardAbort(fromFilesystem);
                        break;
                    }
                }
            }

            if (OnQueueCountChanged != null)
                OnQueueCountChanged(ItemCount);
        }

        public void AbortByPath(string path, bool fromFilesystem)
        {
            lock (_downloadsyncroot)
            {
                if (_current == null || _current.Path == null)
                    return;

                // A case-insensitive prefix match over path.Length characters. For example,
                // "C:\Docs" matches a current path of "c:\docs\a.txt".
                if (String.Compare(_current.Path, 0, path, 0, path.Length, true) == 0)
                    _current.HardAbort(fromFilesystem);
            }
            lock (_uploadsyncroot)
            {
                foreach (P2PUpload upload in _uploads)
                {
                    if (String.Compare(upload.Path, 0, path, 0, path.Length, true) == 0)
                    {
                        upload.HardAbort(fromFilesystem);
                        break;
                    }
                }
            }

            if (OnQueueCountChanged != null)
                OnQueueCountChanged(ItemCount);
        }

        /// <summary>
        /// Indexes in the order the worker takes items: current first if there is one, then
        /// priority, then the normal queue. For example, with a current item and 2 priority items,
        /// index 3 becomes 2 and returns _queue[0].
        /// </summary>
        public SyncObject GetItemAt(int index)
        {
            lock (_downloadsyncroot)
            {
                if (_current != null)
                {
                    if (index == 0)
                        return _current as SyncObject;
                    index--;
                }

                if (_priority.Count > index)
                    return _priority[index] as SyncObject;
                else if ((_queue.Count + _priority.Count) > index)
                    return _queue[index - _priority.Count] as SyncObject;
                else
                    return null;
            }
        }

        /// <summary>
        /// Raised by no code in this class.
        /// </summary>
        public event Action<bool> OnComplete;

        void ThreadProc()
        {
            _usersession.SystemTools.SetThreadName("P2P Transfer Queue");
            try
            {
                while (_running)
                {
                    // The 15-second timeout lets the loop notice Paused and _running changes even
                    // when nothing signals the event.
                    _waitEvent.WaitOne(15 * 1000, false);
                    if (Paused || (_queue.Count == 0 && _priority.Count == 0))
                    {
                        // Resetting stops the loop from spinning while paused or empty. AddItem
                        // and AddItemNext set the event again.
                        _waitEvent.Reset();
                        continue;
                    }

                    SyncObject item = null;
                    lock (_downloadsyncroot)
                    {
                        if (_priority.Count > 0)
                        {
                            item = _priority[0] as SyncObject;
                            _priority.RemoveAt(0);
                            _ispriority = true;
                        }
                        else if (_queue.Count > 0)
                        {
                            item = _queue[0] as SyncObject;
                            _queue.RemoveAt(0);
                        }
                        // Items that are not IDirectTransferObject are still removed from the
                        // list, but _current stays null and they are skipped below.
                        _current = item as IDirectTransferObject;
                    }

                    if (item == null)
                        continue;

                    try
                    {
                        // A continue inside the try still runs the finally, so skipped and
                        // requeued items also raise the end and count-changed events.
                        if (item is IDirectTransferObject == false)
                            continue;

                        // If the generated Id of the file is already in use, put it back in the queue
                        if (_usersession.Coordinator.IsIdInUse(item.UniqueIdentifier) ||
                            _usersession.Coordinator.IsPathLockedForWriting(((IDataTransferObject)item).Path))
                        {
                            item.ReQueue();
                            continue;
                        }

                        if (OnBeginDownloadItem != null)
                            OnBeginDownloadItem(this, item);
                        ((IDataTransferObject)item).ResetAbortFlag();

                        ((IDirectTransferObject)item).Send();
                    }
                    catch (Exception ex)
                    {
                        _usersession.LogEvent(this, ex.ToString());
                    }
                    finally
                    {
                        // Cleared under the lock so ItemCount, GetItemAt and AddItemNext never see
                        // a stale current item.
                        lock (_downloadsyncroot)
                        {
                            _current = null;
                            _ispriority = false;
                        }

                        if (OnEndDownloadItem != null)
                            OnEndDownloadItem(this, item);

                        if (OnQueueCountChanged != null)
                            OnQueueCountChanged(ItemCount);
                    }
                }
            }
            catch (Exception ex)
            {
                _usersession.LogEvent(this, ex.ToString());
            }
        }

        public bool Running { get { return _running; } }

        /// <summary>
        /// _running is set before the thread starts, and the wait object is created before it, so
        /// ThreadProc neither exits at once nor waits on a missing event.
        /// </summary>
        public void Start()
        {
            if (_running == true)
                return;

            _running = true;
            _waitEvent = _usersession.Factory.GetWaitObject(false);
            _thread = new Thread(new ThreadStart(ThreadProc));
            _thread.Start();
            _stopped.Reset();
        }

        public void Stop()
        {
            Stop(false);
        }

        public void StopAsync()
        {
            // Runs Stop(object) on the thread pool, which swallows any exception.
            ThreadPool.QueueUserWorkItem(Stop);
        }

        public void WaitForStop()
        {
            _stopped.WaitOne(5000, false);
        }

        /// <summary>
        /// Matches the WaitCallback signature for StopAsync.
        /// </summary>
        void Stop(object state)
        {
            try
            {
                Stop();
            }
            catch
            { }
        }

        /// <summary>
        /// Order matters here. Running transfers are aborted first, then pending items are flushed
        /// or completed, and only then is the worker woken and joined. The event is closed after
        /// the join, which waits at most five seconds.
        /// </summary>
        public void Stop(bool flush)
        {
            try
            {
                if (_running == false)
                    return;

                _running = false;

                lock (_downloadsyncroot)
                {
                    if (_current != null)
                        _current.HardAbort(false);
                }
                lock (_uploadsyncroot)
                {
                    foreach (IDataTransferObject item in _uploads)
                        item.HardAbort(false);
                }

                // Flush empties the normal queue by re-queuing its downloads. After it runs, only
                // priority items are completed and recorded below.
                if (flush)
                    Flush();

                // Add all queue items back in for next time.

                List<string> list = new List<string>();
                lock (_downloadsyncroot)
                {
                    while (_priority.Count > 0)
                    {
                        ICompletable pobj = _priority[0] as ICompletable;

                        if (_priority[0] is ICommunicationObject)
                            list.Add(((ICommunicationObject)_priority[0]).UniqueIdentifier);

                        if (pobj != null)
                            pobj.Complete();
                        _priority.RemoveAt(0);
                    }
                    while (_queue.Count > 0)
                    {
                        ICompletable obj = _queue[0] as ICompletable;

                        if (_queue[0] is ICommunicationObject)
                            list.Add(((ICommunicationObject)_queue[0]).UniqueIdentifier);

                        if (obj != null)
                            obj.Complete();
                        _queue.RemoveAt(0);
                    }
                }

                // Passes the identifiers of every item that was dropped unsent.
                _usersession.MetadataHandler.DumpDirtyIds(list);

                // Wakes the worker so it sees _running is false and leaves its loop.
                _waitEvent.Set();

                _thread.Join(5000);
                _waitEvent.Close();
            }
            finally
            {
                _stopped.Set();
            }
        }

        /// <summary>
        /// Hard-aborts the current download. Each normal-queue item that is a downward
        /// IDataTransferObject becomes a new FileDownloadObject built from stored metadata and
        /// handed to the synchronisation handler, keeping its IsBackup flag. Other normal-queue
        /// items are dropped, and the priority list is left untouched.
        /// </summary>
        public void Flush()
        {
            lock (_downloadsyncroot)
            {
                // Abort current
                if (_current != null)
                    _current.HardAbort(false);

                // Add things back in
                while (_queue.Count > 0)
                {
                    SyncObject item = _queue[0] as SyncObject;
                    if (item != null && item is IDataTransferObject && item.Direction == SyncDirection.Down)
                            ((SynchronisationHandler)_usersession.SynchronisationHandler).QueueTransfer(new FileDownloadObject(
                                _usersession, _usersession.MetadataHandler.LoadFileData(item.UniqueIdentifier)), item.IsBackup);
                    _queue.RemoveAt(0);
                }
            }
        }
    }
}
