/*
 * Uploads a local log file to the server in resumable chunks. The first request,
 * GetUploadLogDetails, returns a LogDetails whose CurrentSize is the offset the server already
 * holds. UploadLogDetails then opens a throttled data stream through SendAdditionalData, seeks the
 * file to that offset and writes the rest in 8192-byte chunks. After each chunk it updates
 * CurrentPosition, PercentComplete and CurrentBps and raises ProgressChanged. A fully sent file is
 * deleted from disk. The abort methods set one shared flag that is checked before each chunk, and
 * _evt lets HardAbort wait until the upload's cleanup has run.
 */
namespace Gardalia.Synchronisation {
    using System;
    using System.IO;
    using System.Net.Sockets;
    using System.Threading;
    using System.Security.Cryptography;


    using Gardalia.Objects;
    using Gardalia.Interfaces;
    using Gardalia.SocketClient;
    using Gardalia.Tools;
    using File = System.IO.File;

    public class LogFileObject : SyncObject, IDataTransferObject, IEquatable<IDataTransferObject> {
        private const int BUFFER_SIZE = 8192;
        private const string LOGNAME = "LogFileObject";

        private Message _message;
        private readonly string _logpath;
        private readonly LogDetails _logdetails;
        private int _percent;
        private long _totalsize, _currentposition;
        private long _bps;
        private IWaitObject _waitEvent;
        private ThrottledStreamWrapper _ns;
        private bool _inprocess, _aborted;
        private ManualResetEvent _evt;

        public LogFileObject(IUserSession session, LogDetails logdetails, string path) 
            : base(session) {
            _waitEvent = session.Factory.GetWaitObject(false);
            _logdetails = logdetails;
            _message = new Message(MessageCode.GetUploadLogDetails, logdetails);
            _logpath = path;
        }

        public bool Equals(IDataTransferObject other) {
            return base.Equals(other);
        }

        #region IDataTransferObject Members

        public override SyncDirection Direction {
            get { return SyncDirection.Up; }
        }

        public override string DisplayName {
            get { return GetResourceString("LogFileObject_DisplayName"); }
        }

        public override Message Message {
            get { return _message; }
        }

        public override bool TransmissionComplete(Message msg) {
            base.TransmissionComplete(msg);

            switch (msg.Code) {
                case MessageCode.UploadLogDetails:
                    return UploadLogDetails(msg);

                case MessageCode.Success:
                    // file 100% done
                    return true;

                case MessageCode.Error:
                    // failure, handle
                    return false;
            }

            return true;
        }

        private bool UploadLogDetails(Message msg) {
            LogDetails ld = new LogDetails(msg.Data[0]);

            // From here on, Message returns CloseStream. The socket and IO error paths reset it to
            // a new GetUploadLogDetails request.
            _message = new Message(MessageCode.CloseStream);

            try {
                _evt = new ManualResetEvent(false);
                _currentposition = ld.CurrentSize;
                _totalsize = 0;
                _inprocess = true;

                // send request for file data
                Message uploadLogDetailsMessage = new Message(MessageCode.UploadLogDetails, ld);

                // The stream is held in _ns as well as in the local, so UpdateStream can change
                // its throttle from another call while the loop runs.
                using (ThrottledStreamWrapper ns = _ns = SendAdditionalData(uploadLogDetailsMessage, ReadMode.Write)[0])
                    try {
                        using (FileStream fs = new FileStream(_logpath, FileMode.Open, FileAccess.Read, FileShare.Read, BUFFER_SIZE)) {
                            _totalsize = fs.Length;
                            DetailsRetrieved();

                            if (_currentposition > 0)
                                fs.Seek(_currentposition, SeekOrigin.Begin);

                            byte[] buffer = new byte[BUFFER_SIZE];

                            while (_currentposition < _totalsize && !_aborted) {
                                long oldpos = _currentposition;
                                // Reads at most one buffer and never past the length captured at
                                // open. With a 20000-byte file at position 16384, 3616 bytes are
                                // read.
                                int bytecount = (_totalsize - _currentposition >= BUFFER_SIZE ? BUFFER_SIZE : (int)(_totalsize - _currentposition));

                                int i = fs.Read(buffer, 0, bytecount);

                                // Timing starts after the read, so CurrentBps measures the write
                                // to the data stream, not disk access.
                                long xferstart = Environment.TickCount;

                                _currentposition += i;

                                _ns.Write(buffer, 0, i);

                                // The result is truncated to an integer: 8192 of 20000 bytes gives
                                // 40.96, stored as 40.
                                _percent = (int)((double)_currentposition / (double)_totalsize * 100);

                                long xferend = Environment.TickCount;
                                long oldend = _currentposition;
                                long bytesdone = oldend - oldpos;
                                // TickCount has millisecond resolution, so a fast write can
                                // measure zero seconds; the previous rate is then kept.
                                double xfertime = ((double)xferend - (double)xferstart) / 1000.0;
                                // For example, 8192 bytes written in 16 ms gives a rate of 512000.
                                if (xfertime > 0)
                                    _bps = (long)(bytesdone / xfertime);

                                if (this.ProgressChanged != null)
                                    this.ProgressChanged(this);
                            }
                        }

                        // PercentComplete is set to 100 and reported even when the loop stopped
                        // early on an abort.
                        _percent = 100;
                        if (this.ProgressChanged != null)
                            this.ProgressChanged(this);

                        // Only an aborted loop reaches this point with bytes left. It writes an
                        // empty buffer, returns true and keeps the file on disk.
                        if (_currentposition < _totalsize) {
                            _ns.Write(new byte[0], 0, 0);
                            LogEvent("Not finished");
                            return true;
                        }

                        // remove the file from the queue 
                        File.Delete(_logpath);
                    } finally {
                        // CloseDataPort runs before the using block disposes the stream, and it
                        // runs on every exit from the inner try, including the early return.
                        CloseDataPort();
                    }
            } catch (SocketException se) {
                LogEvent(se.ToString());

                // Restart is cleared before the request is rebuilt from the original LogDetails.
                _logdetails.Restart = false;
                _message = new Message(MessageCode.GetUploadLogDetails, _logdetails);
                
                return false; // occurs when a proxy server closes the connection
            } catch (FileNotFoundException fe) {
                // This handler must come before the IOException one, since FileNotFoundException
                // derives from IOException and would otherwise be caught there.
                LogEvent(fe.ToString());

                return true; // shouldn't ever happen, delete and eject file from send queue
            } catch (IOException ioe) {//server returns "Bad Request"
                LogEvent(ioe.ToString());

                _logdetails.Restart = false;
                _message = new Message(MessageCode.GetUploadLogDetails, _logdetails);
                
                return false; 
            } finally {
                // Setting _evt before closing it releases any HardAbort caller waiting on it.
                // _inprocess drops to false on every exit.
                _evt.Set();
                _inprocess = false;
                _evt.Close();
                _evt = null;

            }
            return false;
        }

        public bool IsPartialTransfer {
            get { return false; }
        }

        public bool InProcess {
            get { return _inprocess; }
        }

        public string Path {
            get { return "\\Log File"; }
        }

        public long CurrentBps {
            get { return _bps; }
        }

        /// <summary>
        /// Aborted, HardAborted and SoftAborted all report the same flag, so hard and soft aborts
        /// are not told apart.
        /// </summary>
        public bool Aborted {
            get { return _aborted; }
        }

        public bool HardAborted {
            get { return _aborted; }
        }

        public bool SoftAborted {
            get { return _aborted; }
        }

        public void HardAbort(bool fromFilesystem) {
            // The one-argument form always waits.
            this.HardAbort(true, fromFilesystem);
        }

        public void HardAbort(bool wait, bool fromFilesystem) {
            // The flag is read only between chunks, so the chunk being written finishes first.
            _aborted = true;

            if (!wait)
                return;

            try {
                // The empty catch covers _evt being closed and cleared by the upload's finally
                // after the null check.
                if (_evt != null)
                    _evt.WaitOne();
            } catch { }
        }

        public void SoftAbort(bool isPriority) {
            _aborted = true;
        }

        public void Fail(TransferFailedReason reason) {
            // Raises TransferFinished with a false success flag and the given reason; nothing else
            // changes.
            if (this.TransferFinished != null)
                this.TransferFinished(this, false, reason);
        }

        public int PercentComplete {
            get { return _percent; }
        }

        public long TotalSize {
            get { return _totalsize; }
        }

        public long CurrentPosition {
            get { return _currentposition; }
        }

        public long Size {
            get { return 0; }
        }

        public void UpdateStream(long maxbps) {
            // Does nothing before the first upload assigns _ns.
            if (_ns != null)
                _ns.SetMaxBPS(maxbps);
        }

        public event ProgressChangedDelegate ProgressChanged;
        public event TransferFinishedDelegate TransferFinished;
        public event TransferStartedDelegate TransferStarted;

        #endregion

        #region IPausable Members
        public void ResetAbortFlag() {
            // This must be called before a new upload attempt after an abort, or the send loop
            // exits at once.
            _aborted = false;
        }
        #endregion

        public override string LogName {
            get { return LOGNAME; }
        }
    }
}
