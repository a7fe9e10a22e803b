/*
 * Keeps an ordered list of folder records that one low-priority background thread scans one at a
 * time. Add and Remove change the list under _syncLock. The worker takes the head, locks its path
 * for reading through the session coordinator, and runs a folder scanner on it. It then removes
 * the head and pulses any waiters. The current ScanContext is shared so that Stop,
 * AbortScanAtPath, Add and Remove can interrupt its path lock. ScanBackupFolderImmediate scans on
 * the caller's thread, outside the list, and only while the queue is running.
 */
using Gardalia.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading;
using Gardalia.Objects;

namespace Gardalia.UserSession.BackupFilter
{
    public class BackupFolderScanQueue : ILogName, IRunnable
    {
        readonly IUserSession _usersession;
        /// <summary>
        /// Index 0 is the folder being scanned, or the next one to scan, and only the worker's
        /// finally block removes it. Remove can take out any other entry directly.
        /// </summary>
        readonly List<GardaliaFileData> _backupScanQueue = new List<GardaliaFileData>();

        readonly IWaitObject _waitHandle;

        /// <summary>
        /// Set only while a scan runs inside its read lock. Other threads read it without the lock,
        /// so they copy it to a local first to check and use the same object.
        /// </summary>
        ScanContext _currentFolderScanContext;
        readonly object _syncLock = new object();

        /// <summary>
        /// Volatile so that the worker loop sees the write made by Stop without taking a lock.
        /// </summary>
        volatile bool _isRunning;
        Thread _workerThread;

        public BackupFolderScanQueue(IUserSession userSession)
        {
            _usersession = userSession;
            _waitHandle = userSession.Factory.GetWaitObject(false, true);
        }

        public void Start()
        {
            if (_isRunning)
                return;

            // A worker left over from an earlier Stop that has not ended is joined first, so two
            // workers never share the queue head.
            if (_workerThread != null && _workerThread.IsAlive)
            {
                _workerThread.Join();
            }

            _isRunning = true;

            if (_isRunning)
            {
                _usersession.LogEvent(this, "Starting BackupFolderScanQueue");

                // As a background thread it does not keep the process alive.
                _workerThread = new Thread(ThreadProc)
                {
                    IsBackground = true,
                    Priority = ThreadPriority.Lowest
                };

                _workerThread.Start();
            }
        }

        public void Stop()
        {
            if (!_isRunning)
                return;

            // The worker only checks this flag between folders, so a scan already in progress goes
            // on until its path lock is interrupted.
            _isRunning = false;

            if (_isRunning == false)
            {
                _usersession.LogEvent(this, "Stopping BackupFolderScanQueue");

                var stopContext = _currentFolderScanContext;
                if (stopContext != null && stopContext.PathLock != null)
                {
                    stopContext.PathLock.Interrupt();
                }

                if (_workerThread != null)
                {
                    // Waits up to 5000 ms, then aborts and ignores any exception. The reference is
                    // cleared only if the thread has ended; otherwise a later Start joins it.
                    _workerThread.Join(5000);

                    try
                    {
                        _workerThread.Abort();
                    }
                    catch { }

                    if (!_workerThread.IsAlive)
                        _workerThread = null;
                }

                _currentFolderScanContext = null;
            }
        }

        public bool Running
        {
            get { return _isRunning; }
        }

        public event Action<bool> OnComplete;

        public void AbortScanAtPath(string path)
        {
            // The running scan is interrupted when its path is the given path or lies under it,
            // compared without case, so aborting "C:\Data" does not interrupt "C:\Data2".
            var abortContext = _currentFolderScanContext;
            // The argument's trailing separator is trimmed and one separator is added back, so
            // both "C:\Data" and "C:\Data\" give the prefix "C:\Data\", which matches
            // "C:\Data\Sub".
            if (abortContext != null && (abortContext.PathLock.Path.Equals(path, StringComparison.OrdinalIgnoreCase) || abortContext.PathLock.Path.StartsWith(path.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            {
                abortContext.PathLock.Interrupt();
            }
        }

        public void Add(GardaliaFileData scanToAdd)
        {
            if (!scanToAdd.IsFolder) //we can only queue folders.
                throw new Exception("Only folders can be queued for a scan");

            lock (_syncLock)
            {
                // A folder already waiting in the queue is not added a second time. Only the
                // running head is interrupted and queued again. If the queue is stopped, a
                // duplicate head is dropped.
                if (_backupScanQueue.Contains(scanToAdd))
                {
                    if (_backupScanQueue[0] == scanToAdd && _isRunning)
                    {
                        if (_isRunning && _currentFolderScanContext != null)
                        {
                            _currentFolderScanContext.PathLock.Interrupt();
                        }

                        // Releases the lock and blocks until the worker removes the current head
                        // and pulses, so the folder is appended again and rescanned from the start
                        // instead of resuming the interrupted scan.
                        Monitor.Wait(_syncLock);
                        _backupScanQueue.Add(scanToAdd);
                    }
                }
                else
                {
                    _backupScanQueue.Add(scanToAdd);
                }

                // The worker is signalled even when nothing was added.
                _waitHandle.Set();
            }
        }
        
        public void Remove(GardaliaFileData scanToRemove)
        {
            lock (_syncLock)
            {
                if (_backupScanQueue.Contains(scanToRemove))
                {
                    // The head leaves the list only when the worker finishes with it, so removing
                    // the running scan means interrupting it and waiting for the worker's pulse.
                    if (_backupScanQueue[0] == scanToRemove && _isRunning)
                    {
                        if (_isRunning && _currentFolderScanContext != null)
                        {
                            _currentFolderScanContext.PathLock.Interrupt();
                        }

                        Monitor.Wait(_syncLock);
                    }

                    if (_backupScanQueue.Contains(scanToRemove))
                    {
                        //Yes, after waiting the scanToRemoved was removed (most likely by emptying the queue); that is why we need to check if scan contains it again.
                        _backupScanQueue.Remove(scanToRemove);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the queue is empty. The item stays in the queue.
        /// </summary>
        public GardaliaFileData Peek()
        {
            GardaliaFileData result = null;

            lock (_syncLock)
            {
                if (_backupScanQueue != null && _backupScanQueue.Count > 0)
                {
                    result = _backupScanQueue[0];
                }
            }

            return result;
        }

        private void ThreadProc()
        {
            _usersession.SystemTools.SetThreadName("BackupFolderScanQueue_ThreadProc");

            while (_isRunning)
            {
                GardaliaFileData currentBackupFolder = null;

                // The head is read but not removed, so it stays at index 0 during the scan and Add
                // and Remove can recognise it as the current scan.
                lock (_syncLock)
                {
                    if (_backupScanQueue.Count > 0)
                    {
                        currentBackupFolder = _backupScanQueue[0];
                    }
                }

                if (currentBackupFolder == null)
                {
                    // The wait happens outside _syncLock, so Add is not blocked and can signal the
                    // worker; after a signal or 5 seconds the loop polls again.
                    _waitHandle.WaitOne(5000, false);
                    // Each idle poll resets the session's current scan path to empty.
                    _usersession.ScanCurrentFolderPath = string.Empty;
                    continue;
                }

                try
                {
                    using (IPathLock backupFolderReadLock = _usersession.Coordinator.LockPathForReading(currentBackupFolder.FullDataPath))
                    {
                        // A continue inside the try still runs the finally block, so an
                        // interrupted lock drops the head without scanning it.
                        if (backupFolderReadLock.IsInterrupted)
                            continue;

                        _currentFolderScanContext = new ScanContext(backupFolderReadLock, _usersession, _usersession.Config.IdleBackupScanDelay, _usersession.Config.BusyBackupScanDelay);
                        var localScanner = _usersession.MetadataHandler.GetFolderScanner(_currentFolderScanContext, _usersession, false);
                        localScanner.SyncScan(currentBackupFolder.FullDataPath, currentBackupFolder);
                        // Cleared before the read lock is disposed, so no other thread interrupts
                        // a lock that has been released.
                        _currentFolderScanContext = null;
                    }

                    // The finally block then removes the scanned head and wakes any Add or Remove
                    // call blocked in Monitor.Wait.
                    continue;
                }
                catch (Exception e)
                {
                    _usersession.LogEvent(this, string.Format("Error while locking path '{1}' for reading ({0})", e.GetType(), currentBackupFolder.FullDataPath));

                    //Lock failed, lets re-add the failed folder
                    bool reAdded = Monitor.TryEnter(_syncLock, 5000);

                    // The failed folder is appended, and then the finally block removes index 0,
                    // the failed copy, so the folder moves to the back. For example, [A,B] with A
                    // failing becomes [A,B,A] and then [B,A]. If the lock cannot be had within 5
                    // seconds, the folder is dropped.
                    if (reAdded)
                    {
                        try
                        {
                            _backupScanQueue.Add(currentBackupFolder);
                        }
                        finally
                        {
                            Monitor.Exit(_syncLock);
                        }
                    }

                    continue;
                }
                finally
                {
                    lock (_syncLock)
                    {
                        _backupScanQueue.RemoveAt(0);
                        Monitor.PulseAll(_syncLock);
                    }
                }
            }
        }

        public int ScanBackupFolderImmediate(UserSession userSession, string backupFolder, bool isRecursiveScan)
        {
            var folderData = userSession.MetadataHandler.GetFileDataByPath(backupFolder);
            // Returns 0 when the path has no metadata record.
            return folderData == null ? 0 : ScanBackupFolderImmediate(userSession, folderData, isRecursiveScan);
        }

        /// <summary>
        /// Returns the count from SyncScan, or 0 when the directory is missing, the lock is
        /// interrupted, the queue is stopped or any exception occurs. The lock and scanner use the
        /// passed session, while the config and path tools come from _usersession.
        /// </summary>
        public int ScanBackupFolderImmediate(UserSession userSession, GardaliaFileData backupFolderData, bool isRecursiveScan)
        {
            try
            {
                if (!_usersession.SystemTools.UnicodePathTools.DirectoryExists(backupFolderData.FullDataPath))
                    return 0; //nothing to scan

                using (var backupFolderReadLock = userSession.LockPathForReading(backupFolderData.FullDataPath))
                {
                    if (!backupFolderReadLock.IsInterrupted && Running)
                    {
                        ScanContext localScanContext = new ScanContext(backupFolderReadLock, _usersession, _usersession.Config.IdleBackupScanDelay, _usersession.Config.BusyBackupScanDelay);
                        var localScanner = _usersession.MetadataHandler.GetFolderScanner(localScanContext, userSession, isRecursiveScan);
                        return localScanner.SyncScan(backupFolderData.FullDataPath, backupFolderData);
                    }
                }
            }
            catch {  } //Failed to lock. Don't panic. Whatever this scan hoped to accomplish will just occur later in the regular logic.

            return 0;
        }

        public string LogName
        {
            get { return "BackupFolderScanQueue"; }
        }
    }
}
