/*
 * Runs a background thread that brings locally cached file data in line with the EncryptNewFiles
 * setting, encrypting or decrypting each file the metadata handler lists. Each file is copied
 * chunk by chunk into a temporary file under the $LDTMP$ folder in basePath, then swapped in place
 * of the original and its metadata saved; a partly written temporary file lets a later attempt
 * resume. Files that are busy or fail go on a retry list replayed after a pause of up to 15
 * seconds. Other threads watch progress through Current, and AbortCrypto, CancelCrypto and Stop
 * interrupt work through the Aborted flag, the Running flag and the monitor on queuelock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using Gardalia.Common;
using Gardalia.Crypto;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Factory.Windows {
    public class CryptoQueue : IRunnable, ILogName
    {
        readonly IUserSession _userSession;

        Thread _runner;
        /// <summary>
        /// Created by the worker thread only when there is work, so it stays null after a first run
        /// that finds nothing; it is read and changed without locking.
        /// </summary>
        Queue<string> _workqueue;
        /// <summary>
        /// Guards _current, serialises AbortCrypto and CancelCrypto, and is the monitor Stop pulses
        /// to cut short the retry pause.
        /// </summary>
        readonly object queuelock = new object();
        /// <summary>
        /// Ids whose processing returned false; moved back into the queue once it runs dry.
        /// </summary>
        readonly List<string> _requeue = new List<string>();
        CryptoProgress _current;
        /// <summary>
        /// Reset while ProcessFile handles a file and set when it finishes, so abort and cancel
        /// calls can wait for the file in progress to stop.
        /// </summary>
        ManualResetEvent workEvent = new ManualResetEvent(true);
        /// <summary>
        /// Set when the worker thread exits, for WaitForStop; starts set so waiting before any
        /// Start returns at once.
        /// </summary>
        ManualResetEvent _stopped = new ManualResetEvent(true);
        /// <summary>
        /// Set once the worker has loaded its initial work list, even if loading threw or found
        /// nothing, so Start(true) does not block indefinitely.
        /// </summary>
        ManualResetEvent _initWaitEvent = new ManualResetEvent(true);

        /* If set true, This will abort in progress encryption/decryption */
        bool Aborted;
        /// <summary>
        /// Read from config once per run, so a changed setting takes effect only on the next Start.
        /// </summary>
        bool shouldEncrypt;

        readonly String tmpPath;
        /// <summary>
        /// 512 KB chunk buffer, allocated when a run has work.
        /// </summary>
        byte[] buffer;

        public CryptoQueue(IUserSession Usersession, string basePath)
        {
            _userSession = Usersession;
            tmpPath = _userSession
                .SystemTools.UnicodePathTools.CombinePaths(basePath, "$LDTMP$");
        }

        public CryptoProgress Current
        {
            get
            {
                lock(queuelock)
                {
                    return _current;
                }
            }
        }
        public event Action<bool> OnComplete;

        #region Running
        public bool Running { get; private set; }
        #endregion

        /// <summary>
        /// Counts files still queued, not ones parked on the retry list.
        /// </summary>
        public int Size
        {
            get { return _workqueue == null ? 0 : _workqueue.Count; }
        }

        #region Start/stop
        /// <summary>
        /// With waitUntilStarted, returns only after the worker has loaded its initial list.
        /// </summary>
        public void Start(bool waitUntilStarted)
        {
            Start();

            if (waitUntilStarted)
            {
                _initWaitEvent.WaitOne();
            }
        }

        public void Start()
        {
            if (Running)
            {
                return;
            }

            Running = true;

            // Both events are reset before the thread starts so WaitForStop and Start(true) block
            // until the thread signals them.
            _stopped.Reset();
            _initWaitEvent.Reset(); 
            
            _runner = new Thread(ThreadProc);
            _runner.Start();
        }

        public void Stop()
        {
            Stop(null);
        }

        /// <summary>
        /// Takes an object parameter so it can serve as the thread pool callback for StopAsync.
        /// </summary>
        private void Stop(object state)
        {
            if (!Running)
            {
                return;
            }

            Running = false;

            // Pulsing wakes the worker from its retry pause; with Running false it then leaves the
            // loop. The chunk loop in ProcessFile also checks Running, so a file in progress stops
            // after its current chunk.
            Monitor.Enter(queuelock);
            Monitor.PulseAll(queuelock);
            Monitor.Exit(queuelock);

            // Waits at most five seconds for the thread; WaitForStop waits without limit.
            _runner.Join(5000);
        }

        public void StopAsync()
        {
            ThreadPool.QueueUserWorkItem(Stop);
        }

        public void WaitForStop()
        {
            _stopped.WaitOne();
        }

        #endregion

        /// <summary>
        /// Either argument may be null; the file in progress matches by id or when its path lies
        /// within the given path. The lock is held while waiting up to a minute, which works
        /// because ProcessFile sets workEvent before taking the lock in its finally.
        /// </summary>
        public void AbortCrypto(string id, string path)
        {
            lock (queuelock)
            {
                // abort current?
                if (_current != null)
                {
                    if ((id != null && _current.FileData.Id.Equals(id)) || (path != null && PathUtils.IsWithinPath(_current.FileData.Path, path)))
                    {
                        Aborted = true; 
                        workEvent.WaitOne(60000);
                    }
                }
            }
        }

        /// <summary>
        /// Like an abort by id, but also deletes both temporary files for the id, so a later
        /// attempt starts from the beginning rather than resuming.
        /// </summary>
        public void CancelCrypto(GardaliaFileData fileData)
        {
            lock (queuelock)
            {
                // abort current?
                if (_current != null)
                {
                    if ( _current.FileData.Id.Equals(fileData.Id) )
                    {
                        Aborted = true;
                        workEvent.WaitOne(60000);
                    }
                }
                
                // cleanup left over tmp files
                String encName = _userSession.SystemTools.UnicodePathTools.CombinePaths(tmpPath, fileData.Id + ".enc");
                String decName = _userSession.SystemTools.UnicodePathTools.CombinePaths(tmpPath, fileData.Id + ".dec");
                
                if (_userSession.SystemTools.UnicodePathTools.FileExists(decName))
                    _userSession.SystemTools.UnicodePathTools.DeleteFile(decName);

                if (_userSession.SystemTools.UnicodePathTools.FileExists(encName))
                    _userSession.SystemTools.UnicodePathTools.DeleteFile(encName);
                
            }
        }

        void ThreadProc()
        {
            try
            {
                try
                {
                    try
                    {
                        // Lowering priority is best effort; a failure is only written to debug
                        // output.
                        Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine(e);
                    }

                    shouldEncrypt = _userSession.Config.EncryptNewFiles;

                    List<string> workInfo = _userSession.MetadataHandler.GetFilesToCrypt(shouldEncrypt);
                    if (workInfo.Count == 0)
                    {
                        _userSession.LogEvent(this, "No files to crypt");
                        // Returning here still runs both finally blocks, so Start(true) returns
                        // and the queue is marked stopped.
                        return;
                    }

                    buffer = new byte[ReadBufferSize];

                    _workqueue = new Queue<string>( workInfo );
                }
                finally
                {
                    _initWaitEvent.Set();
                }

                 // Temporary files from the opposite direction no longer apply once the direction
                 // is known, so they are cleared before work begins.
                 if (shouldEncrypt)
                {
                    // cleanup any left over temporary decryption files on startup
                     _userSession.DownloadHandler.ClearTemporaryDecryptionFiles();
                }
                else
                {
                    // cleanup any left over temporary encryption files on startup
                    _userSession.DownloadHandler.ClearTemporaryEncryptionFiles();
                }

                while (Running && _workqueue.Count > 0)
                {
                    // The head stays queued until the finally below, so an id is removed even when
                    // processing throws; files that are deleted, online, downloading or awaiting
                    // upload are dropped without retry.
                    GardaliaFileData fileData = _userSession.MetadataHandler.LoadFileData( _workqueue.Peek() );
                    try
                    {
                        ////// File exists            eg ignore deleted metadata.....
                        if (fileData != null
                            && !fileData.Deleted
                            && (!fileData.Online)
                            && !fileData.Downloading
                            && fileData.FindFirstChangeType(ChangeType.Upload) == null)
                        {
                            if (!ProcessFile(fileData))
                            {
                                _requeue.Add(fileData.Id);
                            }
                        }
                    }
                    finally
                    {                        
                        _workqueue.Dequeue();
                    }

                    // Example: ids 1, 2 and 3 where 2 is locked leave the queue empty with 2 on
                    // the retry list; 2 is enqueued again and the thread pauses up to 15 seconds,
                    // or less if Stop pulses, before trying it. This repeats until it succeeds or
                    // the queue stops.
                    if (_workqueue.Count == 0 && _requeue.Count > 0)
                    {
                        foreach (string item in _requeue)
                        {
                            _workqueue.Enqueue(item);
                        }
                        _requeue.Clear();

                        Monitor.Enter(queuelock);
                        Monitor.Wait(queuelock, 15000);
                        Monitor.Exit(queuelock);
                    }
                }
                
                if (Running && _workqueue.Count == 0)
                {
                    _userSession.LogEvent(this, "All files needing crypto processed");
                }

                buffer = null;

            }
            catch (Exception e)
            {
                _userSession.LogEvent(this, e.ToString());
            }
            finally
            {
                Running = false;
                _stopped.Set();
            }
        }
        const int ReadBufferSize = 512 * 1024;

        /// <summary>
        /// Returns true only after the new data has replaced the original and the metadata is
        /// saved; false, including after a logged exception, sends the id to the retry list.
        /// </summary>
        bool ProcessFile(GardaliaFileData fileData)
        {
            workEvent.Reset();

            lock (queuelock)
            {
                _current = new CryptoProgress(fileData);
            }
            
            try
            {
                // A file another component holds or is writing to is left for the retry pass.
                if (_userSession.Coordinator.IsIdInUse(fileData.Id) || _userSession.Coordinator.IsPathLockedForWriting(fileData.Path))
                {
                    return false
                        ;
                }

                String encName = _userSession.SystemTools.UnicodePathTools.CombinePaths(tmpPath, fileData.Id + ".enc");
                String decName = _userSession.SystemTools.UnicodePathTools.CombinePaths(tmpPath, fileData.Id + ".dec");

                // cleanup left over tmp files
                if (shouldEncrypt && _userSession.SystemTools.UnicodePathTools.FileExists(decName))
                    _userSession.SystemTools.UnicodePathTools.DeleteFile(decName);
                else if (!shouldEncrypt && _userSession.SystemTools.UnicodePathTools.FileExists(encName))
                    _userSession.SystemTools.UnicodePathTools.DeleteFile(encName);

                long writePos = 0;

                // Leftover output from the other direction was deleted above, while a temporary
                // file for the current direction is kept so it can be resumed.
                string tmpFile = shouldEncrypt ? encName : decName;
                
                using (Stream filestream = _userSession.MetadataHandler.OpenFile(fileData, false, false))
                using (Stream fout = _userSession.MetadataHandler.OpenFile(tmpFile, true, true, shouldEncrypt))
                {

                    // resume from last write position
                    if (fout.Length > 0)
                    {
                        // Resuming takes the temporary file's length as the offset reached in the
                        // source, so both streams are positioned there and copying continues.
                        filestream.Seek(fout.Length, SeekOrigin.Begin);
                        fout.Seek(fout.Length, SeekOrigin.Begin);
                        writePos = fout.Length;
                        _current.Position = writePos;
                    }

                    while (Running && !Aborted && writePos < fileData.Size)
                    {
                        // Reads the smaller of the buffer size and the remaining bytes; e.g. Size
                        // 1,200,000 at writePos 1,048,576 leaves 151,424, which is read whole.
                        int nBytesToRead = (int)( ( (fileData.Size - writePos) > (ReadBufferSize) )?(ReadBufferSize):(fileData.Size - writePos) );
                        int nBytesRead = filestream.Read(buffer, 0, nBytesToRead);

                        if (nBytesRead == 0)
                        {
                            // Shouldn't get here
                            break;
                        }

                        fout.Write(buffer, 0, nBytesRead);

                        writePos += nBytesRead;

                        // Progress is published per chunk; the thread then sleeps BusyHashDelay
                        // when IdleState is zero and IdleHashDelay otherwise, throttling the copy.
                        _current.Position = writePos;

                        // sleep to allow other threads to work
                        Thread.Sleep((int)_userSession.IdleState == 0 ? _userSession.Config.BusyHashDelay : _userSession.Config.IdleHashDelay);
                    }

                    // either we have written the full file, or encrypted the file up to offs filespace + one sector
                    // abort / stop mean that we write to either the end ( full file or filespace + nsectors ) for encrypt
                    // and write fully decrypted to file

                    filestream.Close();

                    fout.Flush();
                    fout.Close();

                    // When decrypting the offset is 0 and never used, since the check below
                    // short-circuits before the modulo.
                    int offs  = shouldEncrypt?((RandomAccessSectorStream)fout).SectorSize:0;

                    // Example: Size 1,000 and SectorSize 512 give 1,000 - 488 + 512 = 1,024, so
                    // the condition holds when 1,024 bytes were written.
                    bool lastSectorEncrypted = shouldEncrypt && fileData.Size - (fileData.Size % offs) + offs == writePos;

                    /* If not aborted, and written enough bytes then process and replace */ 
                    if ((!Aborted && writePos == fileData.Size) || lastSectorEncrypted)
                    {
                        // The original is kept as a .tmp copy until the metadata save succeeds; if
                        // moving the new file in fails, the original is moved back.
                        _userSession.SystemTools.UnicodePathTools.MoveFile(fileData.FullDataPath, fileData.FullDataPath + ".tmp");

                        try
                        {
                            _userSession.SystemTools.UnicodePathTools.MoveFile(tmpFile, fileData.FullDataPath);
                        }
                        catch
                        {
                            _userSession.SystemTools.UnicodePathTools.MoveFile(fileData.FullDataPath + ".tmp", fileData.FullDataPath);
                            throw;
                        }

                        try
                        {
                            fileData.Encryption = shouldEncrypt?(int)CacheCryptoStatus.Encrypted:(int)CacheCryptoStatus.Decrypted;
                            _userSession.MetadataHandler.SaveFileDataReal(fileData);

                            _userSession.SystemTools.UnicodePathTools.DeleteFile(fileData.FullDataPath + ".tmp");
                        }
                        catch
                        {
                            // If saving metadata or deleting the copy fails, the new data returns
                            // to the temporary file and the original is restored, so file and
                            // metadata stay as before and a retry can resume.
                            _userSession.SystemTools.UnicodePathTools.MoveFile(fileData.FullDataPath, tmpFile);
                            _userSession.SystemTools.UnicodePathTools.MoveFile(fileData.FullDataPath + ".tmp", fileData.FullDataPath);

                            throw;
                        }
                        return true;
                    }
                }
                
                return false;
            }
            catch (Exception e)
            {
                _userSession.LogEvent(this, "Error processing file " + fileData.Id + "\r\n" + e);
                return false;
            }
            finally
            {
                // Clearing Aborted here keeps an abort of one file from also cutting short the
                // next one.
                Aborted = false;
                workEvent.Set();

                lock(queuelock)
                {
                    _current = null;
                }
            }
        }

        #region Implementation of ILogName

        public string LogName
        {
            get
            {
                return "CryptoQueue";
            }
        }
        #endregion

            
        /// <summary>
        /// Handle exposed through Current; Position is updated by the worker thread after each
        /// chunk, and Size comes from the file's metadata.
        /// </summary>
        public class CryptoProgress
        {
            public long Position { get; internal set; }

            public long Size
            {
                get { return FileData.Size; }
            }

            public GardaliaFileData FileData { get; private set; }

            internal CryptoProgress(GardaliaFileData fileData)
            {
                FileData = fileData;
            }
        }
    }
}
