using Gardalia.Synchronisation.SyncLogging;
using Gardalia.Interfaces;

namespace Gardalia.Synchronisation.DataTransfer {
    /// <summary>
    /// Download object for updates that satisfies IDataTransferObject. It never transfers anything,
    /// so its progress values stay at their initial zeros and InProcess is always false.
    /// </summary>
    public class UpdateDownloadObject : SyncObject, IDataTransferObject {

        #region Fields
        // Object variables.
        private bool _aborted = false;

        // Object constants
        private const string LOGNAME = "UpdateDownloadObject";

        /// <summary>
        /// Only the abort methods and ResetAbortFlag change a field. _completed, _resetevent and
        /// the progress fields are never assigned after construction.
        /// </summary>
        private int _percent = 0;
        private long _totalsize = 0;
        private long _currentposition = 0;
        private string _path;
        private long _size = 0;
        private bool _completed = false;
        private long _bps = 0;
        private IWaitObject _resetevent = null;
        #endregion

        /// <summary>
        /// An empty id and path are used because no file backs this transfer.
        /// </summary>
        public UpdateDownloadObject(IUserSession session) : base(session, string.Empty) {
            _path = "";
        }

        #region Properties
        /// <summary>
        /// Returns whether the object is transferring
        /// </summary>
        public bool InProcess {
            get { return false; }
        }

        /// <summary>
        /// Returns the current percentage of the transfer
        /// complete.
        /// </summary>
        public int PercentComplete {
            get { return _percent; }
        }

        /// <summary>
        /// Returns the total size of the transfer.
        /// </summary>
        public long TotalSize {
            get { return _totalsize; }
        }

        /// <summary>
        /// Returns the current transfer rate.
        /// </summary>
        public long CurrentBps {
            get { return _bps; }
        }

        /// <summary>
        /// Returns the current position in the stream.
        /// </summary>
        public long CurrentPosition {
            get { return _currentposition; }
        }

        /// <summary>
        /// Returns the size of the stream.
        /// </summary>
        public long Size {
            get { return _size; }
        }

        /// <summary>
        /// Returns whether the transfer was aborted.
        /// </summary>
        public bool HardAborted {
            // Hard and soft aborts share one flag, so HardAborted, SoftAborted and Aborted always
            // agree.
            get { return _aborted; }
        }

        /// <summary>
        /// Returns whether the transfer is aborted.
        /// </summary>
        public bool SoftAborted {
            get { return _aborted; }
        }

        /// <summary>
        /// Returns whether the Operation was aborted
        /// </summary>
        public bool Aborted {
            get { return _aborted; }
        }

        /// <summary>
        /// Returns the transfer path
        /// </summary>
        public string Path {
            get { return _path; }
        }

        /// <summary>
        /// Returns whether this transfer is a Partial Transfer
        /// </summary>
        public bool IsPartialTransfer {
            get { return false; }
        }
        #endregion

        #region Methods

        #region Abort

        /// <summary>
        /// Aborts this transfer.
        /// </summary>
        public void HardAbort(bool fromFilesystem) {
            HardAbort(true, fromFilesystem);
        }

        /// <summary>
        /// Aborts this transfer, and optionally waits till the transfer has stopped.
        /// </summary>
        /// <param name="wait">Whether or not we want to wait until the transfer has been aborted.</param>
        public void HardAbort(bool wait, bool fromFilesystem) {
            // Aborting twice, or after completion, is ignored, so ResetSendCount runs at most once
            // per abort.
            if (_aborted || _completed)
                return;
            LogEvent("Aborting transfer from");
            _aborted = true;
            ResetSendCount();
            // _resetevent is never assigned here, so the wait is skipped. A disposed wait object
            // is ignored so that aborting cannot throw.
            if (wait) {
                try {
                    if (_resetevent != null) {
                        _resetevent.WaitOne();
                    }
                }
                catch (System.ObjectDisposedException) {
                }
            }
        }

        /// <summary>
        /// Aborts this transfer.
        /// </summary>
        /// <param name="isPriority">if set to <c>true</c> [is priority].</param>
        public void SoftAbort(bool isPriority) {
            if (_aborted || _completed)
                return;
            LogEvent("Aborting transfer from");
            _aborted = true;
            ResetSendCount();
        }

        /// <summary>
        /// Resets the aborted flag.
        /// </summary>
        public void ResetAbortFlag() {
            LogEvent("Resetting aborted flag");
            _aborted = false;
        }
        #endregion

        /// <summary>
        /// Fails this transfer with the specified reason.
        /// </summary>
        /// <param name="reason">The reason for the failure.</param>
        public void Fail(TransferFailedReason reason) {
            // raise events
            if (TransferFinished != null) {
                TransferFinished(this, false, reason);
            }
        }

        /// <summary>
        /// Has no effect, since there is no stream to throttle.
        /// </summary>
        public void UpdateStream(long maxbps) {

        }
        #endregion

        #region Events

        public event ProgressChangedDelegate ProgressChanged;
        public event TransferFinishedDelegate TransferFinished;
        public event TransferStartedDelegate TransferStarted;
        #endregion

        #region SyncObject Implementations

        /// <summary>
        /// Returns the log name for the object
        /// </summary>
        public override string LogName {
            get { return LOGNAME; }
        }

        #endregion

        /// <summary>
        /// Defers to the SyncObject equality for any transfer object.
        /// </summary>
        public bool Equals(IDataTransferObject other) {
            return base.Equals(other);
        }
    }
}
