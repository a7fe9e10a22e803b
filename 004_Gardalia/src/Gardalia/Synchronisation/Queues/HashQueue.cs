using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Gardalia.Common;
using Gardalia.Crypto;
using Gardalia.Interfaces;
using Gardalia.Objects;

#if PocketPC
using Gardalia.Wrapper.WindowsCE;
#else
using Gardalia.Wrapper.Desktop;
#endif

namespace Gardalia.Synchronisation.Queues {
    public class HashQueue : IRunnable, ILogName {
        
        private const int MIN_QUEUE_SIZE = 64;
        private const int HASH_BUFFER_SIZE = 8192;
        private const int MIN_SIZE = 10485760;
        private const string LOGNAME = "HashQueue";

        public event BeginHashEvent OnBeginHash = null;
        public event EndHashEvent OnEndHash = null;
        public event HashProgressChangedEvent OnProgressChanged = null;

        readonly IUserSession _usersession;
        readonly ArrayList _largequeue;
        readonly ArrayList _smallqueue;
        readonly ArrayList _smallretry;
        readonly ArrayList _largeretry;
        readonly object _syncRoot = new object();
        readonly object _startLock = new object();
        Thread _smallthread;
        Thread _largethread;
        IWaitObject _smallevent;
        IWaitObject _largeevent;
        bool _running;
        HashQueueItem _inprocesssmall;
        HashQueueItem _inprocesslarge;
        private ManualResetEvent _stopped = new ManualResetEvent(true);

        public HashQueue(IUserSession session) {
            _usersession = session;
            _smallqueue = ArrayList.Synchronized(new ArrayList(MIN_QUEUE_SIZE));
            _largequeue = ArrayList.Synchronized(new ArrayList(MIN_QUEUE_SIZE));
            _smallretry = ArrayList.Synchronized(new ArrayList(MIN_QUEUE_SIZE));
            _largeretry = ArrayList.Synchronized(new ArrayList(MIN_QUEUE_SIZE));
        }
        
        private class SnapshotUpdate {
            public bool Processed;
        }

        public int ItemCount {
            get {
                lock (_syncRoot) {
                    return _smallqueue.Count + _smallretry.Count + _largequeue.Count + _largeretry.Count;
                }
            }
        }

        public HashItemInfo CurrentLargeHashItem {
            get {
                HashQueueItem q = _inprocesslarge;
                return (q == null) ? null : new HashItemInfo {
                    FilePosition = q.FilePosition,
                    FileSize = q.FileSize,
                    Id = q.Id,
                    Path = q.Path
                };
            }
        }

        public HashItemInfo CurrentSmallHashItem {
            get {
                HashQueueItem q = _inprocesssmall;
                return (q == null) ? null : new HashItemInfo {
                    FilePosition = q.FilePosition,
                    FileSize = q.FileSize,
                    Id = q.Id,
                    Path = q.Path
                };
            }
        }
        
        public void QueueNewSnapshot() {
            lock (_syncRoot) {
                SnapshotUpdate item = new SnapshotUpdate();
                _largequeue.Add(item);
                _largeevent.Set();
                _smallqueue.Add(item);
                _smallevent.Set();
            }
        }
        
        public void QueueItem(string id, long size) {
            lock (_syncRoot) {
                if (size > MIN_SIZE) {
                    HashQueueItem item = new HashQueueItem(_usersession, SizeHandler.Large, id);
                    if (!_largequeue.Contains(item) && !_largeretry.Contains(item)) {
                        _largequeue.Add(item);
                    }
                    _largeevent.Set();
                }
                else {
                    HashQueueItem item = new HashQueueItem(_usersession, SizeHandler.Small, id);
                    if (!_smallqueue.Contains(item) && !_smallretry.Contains(item)) {
                        _smallqueue.Add(item);
                    }
                    _smallevent.Set();
                }
            }
        }
        
        public void AbortHash(string id) {
            AbortHash(id, null);
        }

        public void AbortHash(string id, string path) {
            try {
                lock (_syncRoot) {
                    // Abort in process hashes
                    if (_inprocesssmall != null &&
                        (_inprocesssmall.Id == id || (path != null && PathUtils.IsWithinPath(_inprocesssmall.Path, path)))) {
                        _inprocesssmall.Abort();
                    }
                    if (_inprocesslarge != null &&
                        (_inprocesslarge.Id == id || (path != null && PathUtils.IsWithinPath(_inprocesslarge.Path, path)))) {
                        _inprocesslarge.Abort();
                    }
                
                    HashQueueItem smallitem = FindById(_smallqueue, id);
                    HashQueueItem largeitem = FindById(_largequeue, id);
                    if (smallitem != null) {
                        if (!_smallretry.Contains(smallitem)) {
                            _smallretry.Add(smallitem);
                        }
                        _smallqueue.Remove(smallitem);
                    } else if (largeitem != null) {
                        if (!_largeretry.Contains(largeitem)) {
                            _largeretry.Add(largeitem);
                        }
                        _largequeue.Remove(largeitem);
                    }
                }
            }
            catch (Exception exc) {
                LogEvent("Exception " + exc.Message + " in AbortHash\r\nid = " + id + ", path = " + path);
            }
        }
        
        private static HashQueueItem FindById(ArrayList list, string id) {
            for (int i = 0; i < list.Count; i++) {
                HashQueueItem qitem = list[i] as HashQueueItem;
                if (qitem != null && qitem.Id == id) {
                    return qitem;
                }
            }
            return null;
        }

        void ThreadProcLarge() {
            _usersession.SystemTools.SetThreadName("Hash Processor (L)");

            ThreadProc(SizeHandler.Large);
            if (_largeevent != null) {
                _largeevent.Close();
            }
            _largeevent = null;
        }
        
        void ThreadProcSmall() {
            _usersession.SystemTools.SetThreadName("Hash Processor (S)");

            ThreadProc(SizeHandler.Small);
            if (_smallevent != null) {
                _smallevent.Close();
            }
            _smallevent = null;
        }

        void ThreadProc(SizeHandler handler) {
            try {
                IWaitObject wobj;
                ArrayList q, retryq;
                byte[] buffer = new byte[1024*1024]; // 1 MB buffer for file IO
                
                if (handler == SizeHandler.Small) {
                    q = _smallqueue;
                    retryq = _smallretry;
                    wobj = _smallevent;
                }
                else {
                    q = _largequeue;
                    retryq = _largeretry;
                    wobj = _largeevent;
                }

                while (_running) {
                    wobj.WaitOne(15000, false);
                    
                    if (q.Count == 0 && retryq.Count == 0) {
                        wobj.Reset();
                        continue;
                    }

                    if (q.Count == 0 && retryq.Count > 0) {
                        // Add retries after a timeout or once we've got nothing to process
                        lock (_syncRoot) {
                            q.AddRange(retryq);
                            retryq.Clear();
                            if (retryq.Capacity > MIN_QUEUE_SIZE) {
                                retryq.Capacity = MIN_QUEUE_SIZE;
                            }
                        }
                        wobj.Reset();
                        continue;
                    }
                    
                    try {
                        if (q[0] is SnapshotUpdate) {
                            SnapshotUpdate item = (SnapshotUpdate)q[0];
                            
                            lock (item) {
                                Monitor.PulseAll(item);
                                Monitor.Wait(item);
                                
                                if (!_running) {
                                    continue;
                                }
                                
                                if (!item.Processed) {
                                    NewSnapshotObject newsnap = new NewSnapshotObject(_usersession);
                                    _usersession.SynchronisationHandler.QueueTransfer(newsnap, true);
                                    newsnap.WaitForFinish(false);
                                    item.Processed = true;
                                }

                                Monitor.PulseAll(item);
                            }
                            q.RemoveAt(0);
                            continue;
                        }
                        
                        HashQueueItem qitem = (HashQueueItem)q[0];

                        _usersession.FileSystem.ReleaseUnusedFiles();

                        if (!_usersession.Coordinator.IsIdInUse(qitem.Id) && 
                            !_usersession.Coordinator.IsPathLockedForWriting(qitem.Path)) {

                            GardaliaFileData filedata = _usersession.MetadataHandler.LoadFileData(qitem.Id);
                            
                            if (filedata == null || filedata.Deleted) {
                                LogEvent("Could not hash item " + qitem.Id + " - file does not exist or has been deleted");
                                q.Remove(qitem);
                                continue;
                            }

                            if (!string.IsNullOrEmpty(filedata.Hash) && 
                                _usersession.MetadataHandler.GetFileSize(filedata, true) == 
                                _usersession.MetadataHandler.GetFileSize(filedata, false)) {

                                LogEvent("File already has a hash " + qitem.Id);
                                _usersession.SynchronisationHandler.HashSet(filedata);
                                q.Remove(qitem);
                                continue;
                            }
                            
                            if (filedata.Downloading && filedata.ChangeLogContains(ChangeType.Contents)) {
                                LogEvent("File marked for download and contains a contents change, removing download flag. " + filedata.Id);
                            }

                            qitem.Path = filedata.Path;
                            
                            lock (_syncRoot) {
                                if (handler == SizeHandler.Large) {
                                    _inprocesslarge = qitem;
                                }
                                else {
                                    _inprocesssmall = qitem;
                                }
                            }

                            if (filedata.IsSynced) {
                                OnBeginHash(handler, filedata.Path);
                                
                                qitem.OnProgressChanged += OnProgressChanged;
                                
                                if (!_running) {
                                    return;
                                }

                                qitem.StartHash(ref buffer);
                                qitem.HashEvent.WaitOne();
                                
                                qitem.OnProgressChanged -= OnProgressChanged;
                                OnEndHash(handler, filedata.Path);
                                
                                q.Remove(qitem);
                                
                                if (!qitem.Complete && qitem.ShouldRetry) {
                                    if (!retryq.Contains(qitem)) {
                                        retryq.Add(qitem);
                                    }
                                }
                            }
                            else {
                                // If not synced, add to the retry queue so we don't hold things up.
                                LogEvent("Could not hash " + filedata.FileName + " - file is not synced (" + q.Count + " items left)");
                                q.Remove(qitem);
                                if (!retryq.Contains(qitem)) {
                                    retryq.Add(qitem);
                                }
                            }
                        }
                        else {
                            if (_usersession.Coordinator.IsIdInUse(qitem.Id)) {
                                LogEvent("Could not hash " + qitem.Id + " - file in use (" + q.Count + " items left)");
                            }
                            else if (_usersession.Coordinator.IsPathLockedForWriting(qitem.Path)) {
                                LogEvent("Could not hash " + qitem.Path + " - file in use (" + q.Count + " items left)");
                            }
                            
                            q.Remove(qitem);
                            if (!retryq.Contains(qitem) && !q.Contains(qitem)) {
                                retryq.Add(qitem);
                            }
                        }

                        lock (_syncRoot) {
                            if (handler == SizeHandler.Large) {
                                _inprocesslarge = null;
                            }
                            else {
                                _inprocesssmall = null;
                            }
                        }
                        
                        if (qitem.Complete) {
                            _usersession.MetadataHandler.StoreHash(qitem.Id, qitem.Hash, qitem.CRC, qitem.FileSize, qitem.ModifiedDate);
                            qitem.Dispose();
                        }
                    }
                    catch (Exception exc) {
                        LogEvent("Exception in HashQueue.ThreadProc() - \r\n" + exc);
                    }
                    finally {
                        if (q.Count > 0) {
                            wobj.Set();
                        }
                        else {
                            if (q.Capacity > MIN_QUEUE_SIZE) {
                                q.Capacity = MIN_QUEUE_SIZE;
                            }
                            wobj.Reset();
                        }
                    }
                }
            }
            catch (Exception exc) {
                LogEvent("Exception in HashQueue.ThreadProc() - \r\n" + exc);
            }
        }

        void LogEvent(string evt) {
            _usersession.LogEvent(this, evt);
        }
        
        public void Start() {
            lock (_startLock) {
                if (_running) return;

                if (_largethread != null) {
                    _largethread.Join();
                }
                if (_smallthread != null) {
                    _smallthread.Join();
                }

                ThreadStart entrysmall = ThreadProcSmall;
                ThreadStart entrylarge = ThreadProcLarge;

                _largethread = new Thread(entrylarge);
                _smallthread = new Thread(entrysmall);
                _largethread.IsBackground = true;
                _smallthread.IsBackground = true;
                _largethread.Priority = ThreadPriority.Lowest;
                _smallthread.Priority = ThreadPriority.Lowest;

                _largeevent = _usersession.Factory.GetWaitObject(true, true);
                _smallevent = _usersession.Factory.GetWaitObject(true, true);

                _running = true;
                _largethread.Start();
                _smallthread.Start();
                _stopped.Reset();
            }
        }

        public void StopAsync() {
            ThreadPool.QueueUserWorkItem(Stop);
        }

        public void WaitForStop() {
            _stopped.WaitOne(5000, false);
        }

        private void Stop(object state) {
            try {
                Stop();
            }
            catch { }
        }

        public void Stop() {
            try {
                lock (_startLock) {
                    LogEvent("Hash queue stopping");
                    if (!_running) {
                        return;
                    }
                    lock (_syncRoot) {
                        _running = false;
                        if (_inprocesslarge != null) {
                            _inprocesslarge.Abort();
                        }
                        if (_inprocesssmall != null) {
                            _inprocesssmall.Abort();
                        }
                        _inprocesslarge = null;
                        _inprocesssmall = null;
                        List<string> idsunprocessed = new List<string>(_largequeue.Count + _smallqueue.Count + 1);
                        foreach (object o in _largequeue) {
                            string strid = o as string;
                            if (strid != null) {
                                idsunprocessed.Add(strid);
                                continue;
                            }
                            HashQueueItem qitem = o as HashQueueItem;
                            if (qitem != null) {
                                idsunprocessed.Add(qitem.Id);
                            }
                            SnapshotUpdate snupdate = o as SnapshotUpdate;
                            if (snupdate != null) {
                                if (Monitor.TryEnter(snupdate, 5000)) {
                                    Monitor.PulseAll(snupdate);
                                    Monitor.Exit(snupdate);
                                }
                            }
                        }

                        foreach (object o in _smallqueue) {
                            string strid = o as string;
                            if (strid != null) {
                                idsunprocessed.Add(strid);
                                continue;
                            }
                            HashQueueItem qitem = o as HashQueueItem;
                            if (qitem != null) {
                                idsunprocessed.Add(qitem.Id);
                            }
                            SnapshotUpdate snupdate = o as SnapshotUpdate;
                            if (snupdate != null) {
                                if (Monitor.TryEnter(snupdate, 5000)) {
                                    Monitor.PulseAll(snupdate);
                                    Monitor.Exit(snupdate);
                                }
                            }
                        }

                        foreach (object o in _largeretry) {
                            HashQueueItem qitem = o as HashQueueItem;
                            if (qitem != null) {
                                idsunprocessed.Add(qitem.Id);
                            }
                        }

                        foreach (object o in _smallretry) {
                            HashQueueItem qitem = o as HashQueueItem;
                            if (qitem != null) {
                                idsunprocessed.Add(qitem.Id);
                            }
                        }

                        _usersession.MetadataHandler.DumpDirtyIds(idsunprocessed);

                        if (_largequeue != null) {
                            _largequeue.Clear();
                        }

                        if (_smallqueue != null) {
                            _smallqueue.Clear();
                        }
                    }
                    if (_largeevent != null) {
                        _largeevent.Set();
                    }
                    if (_smallevent != null) {
                        _smallevent.Set();
                    }
                    if (_smallthread != null) {
                        _smallthread.Join(3000);
                    }
                    if (_largethread != null) {
                        _largethread.Join(3000);
                    }
                    LogEvent("Hash queue stopped");
                }
            } finally {
                _stopped.Set();
            }
        }

        public bool Running {
            get { return _running; }
        }

        public event Action<bool> OnComplete;

        public string LogName {
            get { return LOGNAME; }
        }

        #region Nested type: HashQueueItem
        class HashQueueItem : IComparable, IDisposable, ILogName {
            public uint CRC;
            public string Hash;
            public readonly string Id;
            public string Path;
            public IWaitObject HashEvent = null;
            public long FileSize = 0;
            internal long FilePosition = 0;
            public DateTime ModifiedDate;
            
            private volatile bool _interrupt = false;
            private volatile bool _complete = false;
            private readonly HashCalculator _algorithm;
            private readonly IUserSession _usersession;
            private readonly SizeHandler _size;
            private readonly int _hashcode;
            private byte[] _buffer = null;
            public bool ShouldRetry = true;

            public HashQueueItem(IUserSession session, SizeHandler size, string id) {
                Id = id;
                HashEvent = session.Factory.GetWaitObject(true);
                _usersession = session;
                FilePosition = 0;
                _size = size;
                _algorithm = new HashCalculator();
                _hashcode = Id.GetHashCode();
            }

            ~HashQueueItem() {
                Dispose(false);
            }

            public event HashProgressChangedEvent OnProgressChanged = null;

            public override bool Equals(object obj) {
                return _hashcode == obj.GetHashCode() &&
                       (obj as HashQueueItem) != null &&
                       ((HashQueueItem) obj).Id == Id;
            }

            public override int GetHashCode() {
                return _hashcode;
            }

            public bool Complete {
                get { return _complete; }
            }

            public string LogName {
                get { return "HashQueueItem"; }
            }

            public void StartHash(ref byte[] buffer) {
                _buffer = buffer;
                _interrupt = false;
                HashEvent.Reset();
                ThreadPool.QueueUserWorkItem(HashFile);
            }
            
            public void Abort() {
                _interrupt = true;
                _complete = false;
                // Wait for thread to signal it has exited
                HashEvent.WaitOne();
            }

            void HashFile(object state) {
                ShouldRetry = true;
                FilePosition = 0;
                try {
                    Thread.CurrentThread.Priority = ThreadPriority.Lowest;
                }
                catch {}
                
                GardaliaFileData filedata = null;
                try {
                    if (_interrupt) {
                        return;
                    }

                    filedata = _usersession.MetadataHandler.LoadFileData(Id);

                    if (filedata == null) {
                        LogEvent("Cannot hash file because filedata was null " + Id);
                        return;
                    }

                    if (filedata.Deleted) {
                        LogEvent("Cannot hash file as its marked as deleted " + Id);
                        return;
                    }

                    if (filedata.Hash != null && 
                        _usersession.MetadataHandler.GetFileSize(filedata, true) == 
                        _usersession.MetadataHandler.GetFileSize(filedata, false)) {

                        LogEvent("Cannot hash file as it already has a hash set " + Id);
                    }

                    if (!_usersession.MetadataHandler.ShouldTransfer(filedata)) {
                        ShouldRetry = false; // Don't try again
                        if (filedata.Backup) {
                            _usersession.MetadataHandler.SkippedFileManager.RemoveItem(filedata.Id);
                        }
                        return;
                    }

                    // Open the correct file based on the item path or the local changelog.
                    string fname = filedata.FullDataPath;

                    // For backup items we ignore the local changelog
                    if (filedata.Backup) {
                        // Double check file exists before opening it. This can easily happen
                        // due the way changes are reported in the changelog...
                        if (!_usersession.MetadataHandler.CheckBackupFileExists(filedata)) {
                            _usersession.MetadataHandler.SkippedFileManager.RegisterFailure(filedata.Id, filedata.Size, BackupSkipType.Hash, BackupSkippedFileReason.FileNotFound);
                            return;
                        }

                        // Get filesize and last modified date from the file system
                        if (!_usersession.MetadataHandler.GetBackupFileDetails(filedata, out FileSize, out ModifiedDate)) {
                            return;
                        }
                        
                        if (Math.Abs((DateTime.Now - ModifiedDate).TotalSeconds) < 1) {
                            // Mark incomplete so it gets retried later
                            _complete = false;
                            return;
                        }
                    }
                    else {
                        Change localchange = filedata.FindFirstChangeType(ChangeType.Upload);
                        if (localchange != null) {
                            fname = localchange.OldName;
                            IFileInfo localfileinfo = _usersession.SystemTools.UnicodePathTools.GetFileInfo(fname);
                            if (!localfileinfo.Exists) {
                                return;
                            }
                            FileSize = localfileinfo.Length;
                            ModifiedDate = localfileinfo.LastWriteTime;
                        }
                        else {
                            FileSize = filedata.Size;
                            ModifiedDate = filedata.ModifiedDate;
                        }
                    }

                    if (_usersession.Coordinator.IsIdInUse(Id) ||
                        _usersession.Coordinator.IsPathLockedForWriting(Path)) {
                        if (filedata.Backup) {
                            _usersession.MetadataHandler.SkippedFileManager.RegisterFailure(filedata.Id, filedata.Size, BackupSkipType.Hash, BackupSkippedFileReason.InUse);
                        }
                        
                        _complete = false;
                        return;
                    }

                    using (Stream reader = _usersession.MetadataHandler.OpenFile(filedata, false, false, fname)) {
                        if (reader.Length == 0) {
                            CRC = Crc32Calc.ChecksumStart();
                            _algorithm.StartSHA256();

                            byte[] tchar = new byte[0];
                            _algorithm.UpdateSHA256(tchar);
                            Hash = _algorithm.FinishSHA256();
                            
                            _complete = true;
                        }
                        else {
                            byte[] buffer = _buffer;
                            reader.Seek(FilePosition, SeekOrigin.Begin);
                            long lastprogress = Environment.TickCount;
                            
                            _algorithm.StartSHA256();
                            CRC = Crc32Calc.ChecksumStart();

                            while (FilePosition < FileSize && !_interrupt) {
                                int r = (int)((FileSize - FilePosition > buffer.Length) ? buffer.Length : FileSize - FilePosition);
                                long fsr = reader.Read(buffer, 0, r);
                                int buffersent = 0;
                                
                                if (fsr == 0) {
                                    throw new Exception("Got 0 back from fsread for id " + Id + ", current position: " + FilePosition + ", expected file length: " + FileSize);
                                }
                                
                                while (!_interrupt && buffersent < fsr) {
                                    int bw = (int)(fsr - buffersent > HASH_BUFFER_SIZE ? HASH_BUFFER_SIZE : fsr - buffersent);
                                    if (_interrupt) {
                                        break;
                                    }

                                    _algorithm.UpdateSHA256(buffer, buffersent, bw);
                                    CRC = Crc32Calc.GetCrcValue(CRC, (uint)buffersent, buffer, (uint)bw);

                                    FilePosition += bw;
                                    buffersent += bw;

                                    int cp = (int)((double)FilePosition / (double)FileSize * 100);
                                    if (Environment.TickCount - lastprogress >= 500) {
                                        lastprogress = Environment.TickCount;
                                        if (OnProgressChanged != null) {
                                            OnProgressChanged(_size, Path, cp, FilePosition, FileSize);
                                        }
                                    }
                                }

                                if (_usersession.SynchronisationHandler.HasUploads || _usersession.Config.DelayHashWhenEmpty) {
                                    Thread.Sleep(_usersession.IdleState == MachineIdleState.Busy ? _usersession.Config.BusyHashDelay : _usersession.Config.IdleHashDelay);
                                }
                            }

                            if (!_interrupt && FilePosition == FileSize) {
                                if (filedata.Backup) {
                                    // Check modified date/filesize again to ensure the file hasn't changed while
                                    // hashing it (backup files only).
                                    long fsize;
                                    DateTime moddate;
                                    
                                    if (!_usersession.MetadataHandler.GetBackupFileDetails(filedata, out fsize, out moddate)) {
                                        return;
                                    }

                                    if (fsize != FileSize || moddate != ModifiedDate) {
                                        // Mark as failed and try again later.
                                        _usersession.MetadataHandler.SkippedFileManager.RegisterFailure(filedata.Id, filedata.Size, BackupSkipType.Hash, BackupSkippedFileReason.Changing);
                                        return;
                                    }
                                    
                                    _usersession.MetadataHandler.SkippedFileManager.RegisterSuccess(filedata.Id, BackupSkipType.Hash);
                                }
                                
                                Hash = _algorithm.FinishSHA256();
                                _complete = true;
                            }
                        }
                        reader.Close();
                    }
                }
                catch (IOException) {
                    // The file is probably in use, don't log this.
                }
                catch (Exception exc) {
                    LogEvent("Exception in hash function:\r\n\r\n" + exc);
                }
                finally {
                    HashEvent.Set();
                }
            }

            void LogEvent(string evt) {
                _usersession.LogEvent(this, evt);
            }

            public int CompareTo(object obj) {
                HashQueueItem qitem = obj as HashQueueItem;
                return (qitem != null && qitem.Id == Id) ? 0 : 1;
            }

            #region IDisposable Members
            public void Dispose() {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected void Dispose(bool disposing) {
                if (HashEvent != null) {
                    HashEvent.Close();
                    HashEvent = null;
                }
            }
            #endregion
        }
        #endregion
    }
}
