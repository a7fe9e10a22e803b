/*
 * Re-uploads a file's data to the server and resumes from whatever byte count the server already
 * holds. Reading Message builds a details request. TransmissionComplete then routes each server
 * reply to one step: UploadDetails streams the missing bytes over several parallel data streams,
 * UploadComplete checks the server's CRC, HandleChecksumMismatch sends block signatures when the
 * CRCs disagree, and DataFinalized or Retry end the round or restart it. Each step leaves the next
 * request in _message and reloads the file record first. Abort flags, the shared position counter
 * and the pause events connect the upload loop to HardAbort, SoftAbort and the asynchronous write
 * callbacks.
 */
namespace Gardalia.Synchronisation.DataTransfer
{
    #region

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using Gardalia.Communications.BufferPool;
    using Gardalia.Crypto;
    using Gardalia.Exceptions;
    using Gardalia.Interfaces;
    using Gardalia.Objects;
    using Gardalia.Objects.Security;
    using Gardalia.Synchronisation.LiveSync;
    using Gardalia.SocketClient;

    #endregion

    public class ReuploadDataObject : SyncObject, IDataTransferObject
    {
        const string LOGNAME = "ReuploadDataObject";
        /// <summary>
        /// Upper limit in bytes for a single BeginWrite call. A chunk larger than this is sent as a
        /// chain of writes that SendCallback continues.
        /// </summary>
        private const int TCP_WINDOW_MAX = ushort.MaxValue;
        public const int STAGING_BUFFER_SIZE = 1024 * 1024 * 10;
        /// <summary>
        /// Number of bytes each data stream carries per batch. One batch reads streams × this many
        /// bytes from the file into the pooled buffer.
        /// </summary>
        private const int UPLOAD_CHUNK_SIZE = 1024 * 512;
        /// <summary>
        /// Slot count of the ring of speed samples that CurrentBps averages.
        /// </summary>
        private const short ROLLINGBPSSIZE = 30;
        /// <summary>
        /// Seconds that must pass between two speed samples taken by UpdateCallback.
        /// </summary>
        private const int UPDATESPEEDWINDOW = 10;

        private Message _message;
        private UploadDetails _uploaddetails;
        private GardaliaFileData _filedata;
        /// <summary>
        /// Created for the duration of UploadDetails and set in its final block. HardAbort waits on
        /// it so it returns only after the upload loop has exited.
        /// </summary>
        private ManualResetEvent _resetevent;
        private long _size;
        /// <summary>
        /// Set when a backup file changed after the data was sent. DataFinalized then restarts the
        /// whole round instead of finishing it.
        /// </summary>
        private bool _retry;
        /// <summary>
        /// True only after an upload loop finished without abort. PercentComplete then reports 100.
        /// </summary>
        private bool _completed;
        /// <summary>
        /// True when the position reached the total size at the end of the upload loop.
        /// </summary>
        private bool _uploadcomplete;
        private String _fileid;
        private long _totalsize;
        private string _displayname = string.Empty;
        /// <summary>
        /// Bytes confirmed written, counted from the start of the file. The write callbacks advance
        /// it through Interlocked while the loop and the timer read it.
        /// </summary>
        private long _currentposition;
        private IWaitObject _waitEvent;
        private bool _success;
        private ThrottledStreamWrapper[] _streams;

        /// <summary>
        /// One delegate instance is cached here, so every BeginWrite reuses it.
        /// </summary>
        AsyncCallback _sendCallback;

        private DateTime _starttime;
        /// <summary>
        /// Position and time of the current speed-measuring window, reset after each sample and
        /// after a pause.
        /// </summary>
        private long _startpos;
        private Timer _updatetimer;
        private bool _inprocess;
        private String _path;

        private int _connectioncount = 1;
        /// <summary>
        /// Starts empty. UpdateCallback allocates the ring on its first sample, and -1 marks a slot
        /// that has no sample yet.
        /// </summary>
        private long[] rollingBps = new long[0];
        /// <summary>
        /// Toggles across consecutive connection-terminated failures, so that every second failure
        /// also rebuilds the request.
        /// </summary>
        private bool _resend;
        /// <summary>
        /// Data id this object was created for. Message refuses to run once the stored record's
        /// DataId differs from it.
        /// </summary>
        private long _dataid;
        /// <summary>
        /// Reason passed to TransferFinished when an aborted transfer is reported. HardAbort and
        /// SoftAbort overwrite it.
        /// </summary>
        private TransferFailedReason AbortReason = TransferFailedReason.AbortOther;
        private short _speedPos;
        /// <summary>
        /// Running, non-finalized CRC32 of every byte sent so far. It is finalized only after the
        /// upload loop ends.
        /// </summary>
        private uint _checksum;
        /// <summary>
        /// Running CRC as it stood before the last batch. After finalization, UploadComplete
        /// accepts a server checksum that matches either value.
        /// </summary>
        private uint _oldchecksum;

        /// <summary>
        /// Stores the target data id and takes the starting size from the metadata handler. No
        /// request is built until Message is read.
        /// </summary>
        public ReuploadDataObject(IUserSession session, GardaliaFileData filedata, long dataid)
            : base(session, filedata.Id)
        {
            _dataid = dataid;
            _waitEvent = session.Factory.GetWaitObject(false);
            _filedata = filedata;
            _path = filedata.FullDataPath;
            _fileid = _filedata.Id;
            _displayname = string.Format(GetResourceString("FileUpload_Uploading"), _filedata.FileName);
            LogEvent("Upload for {0}", filedata.FileName);
            _sendCallback = SendCallback;
            _size = _usersession.MetadataHandler.GetFileSize(_filedata);
            for (short i = 0; i < rollingBps.Length; i++)
            {
                rollingBps[i] = -1;
            }
        }

        #region IDataTransferObject Members

        public bool Equals(IDataTransferObject other)
        {
            return base.Equals(other);
        }

        #endregion

        #region IFileTransferObject Members

        public override string DisplayName
        {
            get { return _displayname; }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Up; }
        }

        /// <summary>
        /// Builds the GetReuploadDetails request lazily and caches it in _message. A null result
        /// means the transfer was already reported as finished. Setting _message to null elsewhere
        /// makes the next read rebuild the request against a freshly loaded record.
        /// </summary>
        public override Message Message
        {
            get
            {
                if (_message == null)
                {
                    // Reloads the record so that a deletion or content change since queuing is
                    // detected before anything is sent.
                    _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);

                    if (_filedata == null || _filedata.Deleted)
                    {
                        LogEvent("Returning file as file has been deleted");

                        if (TransferFinished != null)
                            TransferFinished(this, false, TransferFailedReason.FileDeleted);

                        return null;
                    }

                    // A different DataId or a missing hash means the content moved on since this
                    // object was queued. The transfer is then reported as changed and not
                    // attempted.
                    if (_filedata.DataId != _dataid || string.IsNullOrEmpty(_filedata.Hash))
                    {
                        var f = TransferFailedReason.FileChanged;

                        if (TransferFinished != null)
                            TransferFinished(this, false, f);

                        return null;
                    }

                    if (_filedata.Backup)
                    {
                        // For backup items the source file is checked as well. A changed file gets
                        // its hash cleared and a content-change item queued before this transfer
                        // fails.
                        if (!_usersession.MetadataHandler.CheckBackupFileExists(_filedata))
                        {
                            Fail(TransferFailedReason.FileDeleted);
                            return null;
                        }

                        if (!_usersession.MetadataHandler.CheckBackupFileDetails(_filedata))
                        {
                            LogEvent("Backup item has changed. requeuing hash for ID {0}", _filedata.Id);

                            // File has changed since this was requested. File ID stays the same, but the dataId has.
                            // Set the hash to null
                            _filedata.Hash = null;
                            _usersession.MetadataHandler.SaveFileData(_filedata);

                            var dataTransferObject = new FileContentsChangeObject(_usersession, _filedata.Id, _filedata.Path);

                            Transmit(new SyncItem(dataTransferObject));

                            Fail(TransferFailedReason.FileChanged);

                            return null;
                        }
                    }

                    _size = _usersession.MetadataHandler.GetFileSize(_filedata);

                    // Size is passed twice, for both size fields. The server reply carries the
                    // real resume point in CurrentSize.
                    _uploaddetails = new UploadDetails(_filedata.DataId, _size, _size, _filedata.Hash, _filedata.Id, _filedata.FullChecksum, _filedata.Backup);
                    _message = new Message(MessageCode.GetReuploadDetails, _uploaddetails);
                }

                return _message;
            }
        }

        /// <summary>
        /// Any other failure is reported as Unknown and handed to the base class. A terminated
        /// connection is reported as Connection and requeued with HardAborted set.
        /// </summary>
        public override void TransmissionFail(FailureReason reason, string message)
        {
            if (reason == FailureReason.ConnectionTerminated)
            {
                if (TransferFinished != null)
                    TransferFinished(this, false, TransferFailedReason.Connection);

                // On the first terminated connection the cached request is kept and sent again. On
                // the next one _message is cleared so Message rebuilds it, and the toggle resets.
                if (!_resend)
                {
                    HardAborted = true;
                    ReQueue();
                    _resend = true;
                }
                else
                {
                    _message = null;

                    HardAborted = true;

                    ReQueue();

                    _resend = false;
                }
            }
            else
            {
                if (TransferFinished != null)
                    TransferFinished(this, false, TransferFailedReason.Unknown);

                base.TransmissionFail(reason, message);
            }
        }

        public override bool TransmissionComplete(Message msg)
        {
            // Any reply clears the resend toggle, so the next connection failure starts the
            // two-step cycle over.
            _resend = false;

            base.TransmissionComplete(msg);
            // Dispatches on the reply code. A handler that left a new request in _message returns
            // false. The exits and Retry return true after clearing or abandoning _message, and
            // unknown codes also return true.
            switch (msg.Code)
            {
                case MessageCode.Retry:
                    return Retry();
                case MessageCode.UploadDetails:
                    return UploadDetails(msg);
                case MessageCode.UploadComplete:
                    return UploadComplete(msg);
                case MessageCode.FileDataFinalized:
                    return DataFinalized();
                default:
                    LogEvent("Exiting with unhandled response: {0}", msg.Code);
                    return true;
            }
        }

        /// <summary>
        /// Builds cumulative CRC signatures over the first CurrentSize bytes, the bytes the server
        /// already has, so the server can find where its copy diverges. Returns true if the file is
        /// gone or the object was aborted while reading. Otherwise it returns false with a
        /// SendSignatures request in _message.
        /// </summary>
        private bool HandleChecksumMismatch(UploadDetails details)
        {
            var size = details.CurrentSize;

            _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);

            if (_filedata == null || _filedata.Deleted)
            {
                if (TransferFinished != null)
                    TransferFinished(this, false, TransferFailedReason.FileDeleted);

                LogEvent("Exiting because the filedata is null");

                return true;
            }

            ResetTimeouts();

            var buffer = _synchronisationHandler.Bufferpool.GetNextFreeBuffer();

            // The block size is at least one pooled buffer and about 1% of the size, rounded down
            // to a whole number of buffers. With a 1,000-byte buffer and a size of 250,000:
            // size/100 is 2,500, 2,500 % 1,000 is 500, so there are 2 blocks and blockSize becomes
            // 2,000.
            var blockSize = Math.Max(buffer.Buffer.Length, size / 100);

            if (blockSize % buffer.Buffer.Length != 0)
            {
                var blocks = (int)(blockSize / buffer.Buffer.Length);

                blockSize = blocks * buffer.Buffer.Length;
            }

            LogEvent("Checksum does not match, generating signatures");

            var crcValue = new SignaturePairs(blockSize);
            long i = 0;
            // The CRC is never reset between blocks. Each recorded value covers every byte from
            // the start of the file up to that offset.
            var calculated = Crc32Calc.ChecksumStart();

            try
            {
            using (Stream inputFileStream = _usersession.MetadataHandler.OpenFile(_filedata))
            {
                while (i < size && !Aborted)
                {
                    // Each read is capped at one buffer and never goes past size, so the loop
                    // stops at the server's byte count even when the local file is longer.
                    var tomax = (i + buffer.Buffer.Length) < size ? buffer.Buffer.Length : (int)(size - i);

                    var read = inputFileStream.Read(buffer.Buffer, 0, tomax);

                    if (read == 0)
                        break;

                    calculated = Crc32Calc.GetCrcValue(calculated, 0, buffer.Buffer, (uint)read);

                    i += read;

                    // A pair of running CRC and offset is recorded at each block boundary and at
                    // the final offset.
                    if (i == size || (i % blockSize == 0))
                    {
                        crcValue.UpdateBlocks(calculated, i);
                    }
                }

                inputFileStream.Close();
            }
            }
            finally
            {
                buffer.Dispose();
            }

            // An abort while hashing drops the signatures without sending anything.
            if (Aborted)
            {
                return true;
            }

            LogEvent("Sending signatures to server");

            _message = new Message(MessageCode.SendSignatures, details, crcValue);

            return false;
        }

        /// <summary>
        /// Every path returns true. Either the transfer is reported as finished, or _message is
        /// cleared so the next read of Message starts a new details round against the reloaded
        /// record.
        /// </summary>
        private bool DataFinalized()
        {
            if (_filedata == null)
            {
                if (TransferFinished != null)
                    TransferFinished(this, false, TransferFailedReason.FileDeleted);

                LogEvent("Exiting because the filedata is null");

                return true;
            }
            else
            {
                // After an abort the failure is reported with AbortReason. The backup file is
                // re-checked, and the request is cleared for a later restart.
                if (Aborted)
                {
                    ResetSendCount();

                    LogEvent("Resetting message");

                    _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);

                    if (_filedata == null || _filedata.Deleted)
                    {
                        if (TransferFinished != null)
                            TransferFinished(this, false, TransferFailedReason.FileDeleted);

                        LogEvent("Exiting because the file has been deleted");

                        return true;
                    }

                    if (TransferFinished != null)
                        TransferFinished(this, false, AbortReason);

                    if (_filedata.Backup)
                    {
                        if (!_usersession.MetadataHandler.CheckBackupFileExists(_filedata))
                        {
                            Fail(TransferFailedReason.FileDeleted);
                            return true;
                        }

                        if (!_usersession.MetadataHandler.CheckBackupFileDetails(_filedata))
                        {
                            LogEvent("Backup item has changed. requeuing hash for ID {0}", _filedata.Id);

                            // File has changed since this was requested. File ID stays the same, but the dataId has.
                            // Set the hash to null
                            _filedata.Hash = null;
                            _usersession.MetadataHandler.SaveFileData(_filedata);

                            var dataTransferObject = new FileContentsChangeObject(_usersession, _filedata.Id, _filedata.Path);

                            Transmit(new SyncItem(dataTransferObject));

                            Fail(TransferFailedReason.FileChanged);

                            return true;
                        }
                    }

                    _message = null;
                    LogEvent("Exiting after resetting message");
                }
                else if (_retry || !_uploadcomplete)
                {
                    // This branch handles a retry that UploadComplete requested, or an upload that
                    // did not reach the total size. It restarts from a fresh details request and
                    // sets HardAborted.
                    ResetSendCount();

                    _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);

                    if (_filedata == null || _filedata.Deleted)
                    {
                        if (TransferFinished != null)
                            TransferFinished(this, false, TransferFailedReason.FileDeleted);

                        LogEvent("Exiting because the file has been deleted");

                        return true;
                    }

                    if (_filedata.Backup)
                    {
                        if (!_usersession.MetadataHandler.CheckBackupFileExists(_filedata))
                        {
                            Fail(TransferFailedReason.FileDeleted);
                            return true;
                        }

                        if (!_usersession.MetadataHandler.CheckBackupFileDetails(_filedata))
                        {
                            LogEvent("Backup item has changed. requeuing hash for ID {0}", _filedata.Id);

                            // File has changed since this was requested. File ID stays the same, but the dataId has.
                            // Set the hash to null
                            _filedata.Hash = null;
                            _usersession.MetadataHandler.SaveFileData(_filedata);

                            var dataTransferObject = new FileContentsChangeObject(_usersession, _filedata.Id, _filedata.Path);

                            Transmit(new SyncItem(dataTransferObject));

                            Fail(TransferFailedReason.FileChanged);

                            return true;
                        }
                    }

                    _message = null;
                    _retry = false;
                    HardAborted = true;
                }
                else
                {
                    if (_uploadcomplete)
                    {
                        if (TransferFinished != null)
                            TransferFinished(this, true, TransferFailedReason.None);
                    }

                    if (TransferFinished != null)
                        TransferFinished(this, false, TransferFailedReason.Unknown);

                    LogEvent("Exiting from bottom of DataFinalized");

                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// Handles the server's confirmation that the data arrived. It either asks the server to
        /// finalize the data or falls back to signature matching when the CRCs differ.
        /// </summary>
        private bool UploadComplete(Message msg)
        {
            _uploaddetails = new UploadDetails(msg.Data[0]);

            // If a backup file changed during the upload, finalization is requested with both
            // flags false. _retry then makes DataFinalized restart the round.
            if (_filedata.Backup)
            {
                if (!_usersession.MetadataHandler.CheckBackupFileDetails(_filedata))
                {
                    _retry = true;
                    _uploadcomplete = false;

                    var df = new DataFinalizer(_uploaddetails.DataId, false, false, _filedata.Id, _filedata.Backup);
                    _message = new Message(MessageCode.FinalizeReuploadedData, df);
                    return false;
                }
            }

            // The server checksum may equal the final CRC of everything sent, or the CRC as it
            // stood before the last batch. Anything else triggers HandleChecksumMismatch.
            if (_uploaddetails.Checksum != _checksum && _uploaddetails.Checksum != _oldchecksum)
            {
                return HandleChecksumMismatch(_uploaddetails);
            }

            var updatedFileData = _usersession.MetadataHandler.LoadFileData(_fileid);

            if (updatedFileData != null && !updatedFileData.Deleted)
            {
                // The server's partial checksum is stored on a freshly loaded record. The reload
                // keeps the save from overwriting other changes made since _filedata was loaded.
                updatedFileData.Checksum = (ulong) _uploaddetails.PartialChecksum;

                _usersession.MetadataHandler.SaveFileData(updatedFileData);
            }

            var finalizer = new DataFinalizer(_uploaddetails.DataId, _uploadcomplete, true, _filedata.Id, _filedata.Backup);
            _message = new Message(MessageCode.FinalizeReuploadedData, finalizer);
            return false;
        }

        /// <summary>
        /// Core upload step. It checks the record against the server's details and then streams
        /// bytes from CurrentSize to Size over parallel data streams, one batch at a time. It
        /// returns false with UploadComplete as the next request, including after a logged
        /// exception. It returns true only on the early exits, and HandleChecksumMismatch decides
        /// the result for a CRC mismatch.
        /// </summary>
        private bool UploadDetails(Message msg)
        {
            if (TransferStarted != null)
                TransferStarted(this);

            _completed = false;

            var details = new UploadDetails(msg.Data[0]);

            // UploadComplete is set up front as the next request. Every exit that stops the
            // transfer clears it again or returns true.
            _message = new Message(MessageCode.UploadComplete);

            _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);

            if (_filedata == null)
            {
                if (TransferFinished != null)
                    TransferFinished(this, false, TransferFailedReason.FileDeleted);

                _message = null;

                LogEvent("Exiting because the filedata is null");

                return true;
            }

            // A hash that differs from the server's means the local content is no longer what the
            // server is resuming, so the transfer ends as changed.
            if (!StringsMatch(_filedata.Hash, details.Hash))
            {
                if (TransferFinished != null)
                    TransferFinished(this, false, TransferFailedReason.FileChanged);

                _message = null;

                LogEvent("Exiting because hashes do not match");

                return true;
            }

            if (_filedata.Backup)
            {
                if (!_usersession.MetadataHandler.CheckBackupFileExists(_filedata))
                {
                    Fail(TransferFailedReason.FileDeleted);
                    return true;
                }

                if (!_usersession.MetadataHandler.CheckBackupFileDetails(_filedata))
                {
                    LogEvent("Backup item has changed. requeuing hash for ID {0}", _filedata.Id);

                    // File has changed since this was requested. File ID stays the same, but the dataId has.
                    // Set the hash to null
                    _filedata.Hash = null;
                    _usersession.MetadataHandler.SaveFileData(_filedata);

                    var dataTransferObject = new FileContentsChangeObject(_usersession, _filedata.Id, _filedata.Path);

                    Transmit(new SyncItem(dataTransferObject));

                    Fail(TransferFailedReason.FileChanged);

                    return true;
                }
            }
            else
            {
                // Non-backup files must match the server's expected size exactly. A resumed upload
                // cannot continue against a file that grew or shrank.
                if (_usersession.MetadataHandler.GetFileSize(_filedata, true) != details.Size)
                {
                    if (TransferFinished != null)
                        TransferFinished(this, false, TransferFailedReason.FileChanged);

                    LogEvent("Exiting because sizes do not match");

                    return true;
                }
            }

            // HardAbort waits on this event, which the outermost final block sets. A caller of
            // HardAbort therefore blocks until this method has cleaned up.
            _resetevent = new ManualResetEvent(false);

            try
            {
                DetailsRetrieved();

                // The upload resumes at the server's current size, not at zero.
                var fromPos = details.CurrentSize;

                var entered = DateTime.Now;

                _currentposition = details.CurrentSize;
                _totalsize = details.Size;
                _size = details.Size;

                // The running CRC resumes from the stored non-finalized value when both it and the
                // server's partial checksum are non-zero. Otherwise it starts fresh, which is what
                // Retry forces by storing 0.
                _checksum = (_filedata.Checksum == 0 || details.PartialChecksum == (decimal)0) ? Crc32Calc.ChecksumStart() : (uint)_filedata.Checksum;

                // A non-zero server checksum that disagrees with the local running CRC means the
                // server's bytes differ from the local prefix. Signatures are sent instead of
                // data.
                if ((decimal)_checksum != details.PartialChecksum && details.PartialChecksum != (decimal)0)
                {
                    return HandleChecksumMismatch(details);    
                }

                // The stream count is the configured count capped by the number of chunks still to
                // send, with a floor of 1. For 1,200,000 bytes remaining with 524,288-byte chunks,
                // the ceiling is 3, so a setting of 4 becomes 3. Nothing remaining gives 0, which
                // is raised to 1.
                _connectioncount = _usersession.Config.UploadConnections;
                _connectioncount =
                    (int)
                    Math.Min(_connectioncount, Math.Ceiling((details.Size - details.CurrentSize) / (double)UPLOAD_CHUNK_SIZE));

                if (_connectioncount < 1)
                {
                    _connectioncount = 1;
                }

                var dataMessage = new Message(MessageCode.UploadFileDataV2, details, new LongWrapper(_connectioncount), new BoolWrapper(false));

                if (ProgressChanged != null)
                    ProgressChanged(this);

                // Opens the data streams for the upload. No streams means a connection failure,
                // and the round ends there.
                _streams = SendAdditionalData(dataMessage, ReadMode.Write);

                if (_streams == null || _streams.Length == 0)
                {
                    LogEvent("Returning because stream was null");

                    if (TransferFinished != null)
                        TransferFinished(this, false, TransferFailedReason.Connection);

                    return true;
                }

                // Each event starts signalled so that WaitAll on all of them does not block for a
                // stream that gets no chunk in a batch.
                var waitEvents = new ManualResetEvent[_streams.Length];

                for (var i = 0; i < waitEvents.Length; i++)
                {
                    waitEvents[i] = new ManualResetEvent(true);
                }

                var asyncObjects = new UploadStateInfo[_streams.Length];
                var handles = new List<WaitHandle>();

                // One pooled buffer serves a whole batch, so it must hold streams ×
                // UPLOAD_CHUNK_SIZE bytes, or the read below throws.
                var buffer = _synchronisationHandler.Bufferpool.GetNextFreeBuffer();
                bool destDown = false;

                _startpos = _currentposition;
                _starttime = DateTime.Now;

                // Despite its name, this holds the file offset up to which bytes have been handed
                // to streams. It starts at the resume point.
                var bytesremaining = fromPos;

                if (ProgressChanged != null)
                    ProgressChanged(this);

                _inprocess = true;

                // The timer compares this wrapper with the live position to skip ticks without
                // progress.
                var wrapper = new LongWrapper(Interlocked.Read(ref _currentposition));

                _updatetimer = new Timer(UpdateCallback, wrapper, 500, 500);

                try
                {
                    using (Stream inputFileStream = _usersession.MetadataHandler.OpenFile(_filedata))
                    {
                        inputFileStream.Seek(bytesremaining, SeekOrigin.Begin);

                        // Each pass reads one batch, sends it, waits for every stream and checks
                        // for a pause. The loop ends at the total size, on abort, on a stalled
                        // start or on any unsent chunk.
                        while (bytesremaining < _totalsize && !Aborted)
                        {
                            // A full batch is streams × chunk bytes, and the last batch is
                            // whatever remains. With 3 streams, 0 sent and a total of 1,200,000,
                            // 1,572,864 is not below the total, so 1,200,000 bytes are read.
                            var tomax = (bytesremaining + (_streams.Length * UPLOAD_CHUNK_SIZE)) < _totalsize ? (_streams.Length * UPLOAD_CHUNK_SIZE) : (int)(_totalsize - bytesremaining);
                            var read = inputFileStream.Read(buffer.Buffer, 0, tomax);

                            // Stream.Read may return fewer bytes than asked. The batch is filled
                            // completely, and early end of file aborts with an exception.
                            while (read < tomax)
                            {
                                var l = inputFileStream.Read(buffer.Buffer, read, tomax - read);

                                if (l == 0)
                                {
                                    throw new Exception("Unexpected end of stream");
                                }

                                read += l;
                            }

                            handles.Clear();

                            for (var i = 0; i < _streams.Length; i++)
                            {
                                asyncObjects[i] = null;

                                if (bytesremaining == _totalsize)
                                {
                                    break;
                                }
                                // Stream i takes the slice at i × chunk in the buffer. In the
                                // 1,200,000-byte example, streams 0 and 1 get 524,288 bytes each,
                                // and stream 2 gets 151,424 bytes at offset 1,048,576.
                                var tosend = (bytesremaining + UPLOAD_CHUNK_SIZE) < _totalsize ? UPLOAD_CHUNK_SIZE : (int)(_totalsize - bytesremaining);

                                var offset = i * UPLOAD_CHUNK_SIZE;

                                asyncObjects[i] = new UploadStateInfo(buffer, offset, tosend, _streams[i], waitEvents[i]);
                                waitEvents[i].Reset();

                                // Only the first write of at most 65,535 bytes starts here.
                                // SendCallback chains the remaining writes for the chunk.
                                var sendsize = asyncObjects[i].Remaining < TCP_WINDOW_MAX
                                                   ? asyncObjects[i].Remaining
                                                   : TCP_WINDOW_MAX;

                                try
                                {
                                    var async = asyncObjects[i].Output.BeginWrite(asyncObjects[i].Buffer.Buffer, asyncObjects[i].Offset, sendsize, _sendCallback, asyncObjects[i]);
                                    handles.Add(async.AsyncWaitHandle);
                                }
                                catch
                                {
                                    // If a write cannot start, its event is released so the wait
                                    // below cannot hang. Its state still has bytes remaining, so
                                    // the check after the wait stops the upload.
                                    waitEvents[i].Set();
                                    break;
                                }

                                // The offset advances only after a write started, so a chunk that
                                // failed to start is not counted as sent.
                                bytesremaining += tosend;
                            }

                            const int WAITSTAGEMAX = 60 * 1000;
                            var wh = handles.ToArray();
                            if (wh.Length > 0)
                            {
                                // The wait covers only the first write of each chunk and lasts up
                                // to 60 seconds. A timeout leaves the batch loop without updating
                                // the CRC.
                                if (!WaitHandle.WaitAll(wh, WAITSTAGEMAX))
                                {
                                    break;
                                }
                            }

                            // Each event is set by SendCallback once its chunk is fully written or
                            // fails, so this waits for whole chunks.
                            WaitHandle.WaitAll(waitEvents);

                            foreach (var u in asyncObjects)
                            {
                                if (u == null) continue;

                                // Any chunk with bytes still unsent means a stream went down or
                                // was aborted, so the upload stops.
                                if (u.Remaining > 0)
                                {
                                    destDown = true;
                                    break;
                                }
                            }

                            if (destDown) break;

                            // The CRC advances by exactly the bytes read for a batch only after
                            // that whole batch was delivered. The previous value is kept for
                            // UploadComplete's comparison.
                            _oldchecksum = _checksum;
                            _checksum = Crc32Calc.GetCrcValue(_checksum, 0, buffer.Buffer, (uint)read);

                            // While uploads are paused (the event is not set), the progress timer
                            // is stopped and this thread blocks until the event is set. Setting it
                            // is also how HardAbort wakes the loop.
                            var doresumethread = IsBackup ? !_synchronisationHandler.BackupUploadsPaused.IsSet : !_synchronisationHandler.UploadPaused.IsSet;

                            if (doresumethread)
                                _updatetimer.Change(-1, -1);

                            if (IsBackup)
                                _synchronisationHandler.BackupUploadsPaused.WaitOne();
                            else
                                _synchronisationHandler.UploadPaused.WaitOne();

                            // After a pause, the speed window and stream counters restart, so the
                            // paused time is not counted against throughput.
                            if (doresumethread)
                            {
                                _startpos = Interlocked.Read(ref _currentposition);
                                _starttime = DateTime.Now;
                                wrapper.Value = Interlocked.Read(ref _currentposition);
                                _updatetimer.Change(500, 500);

                                foreach (var stream in _streams)
                                {
                                    stream.ResetCounters();
                                }
                            }
                        }

                        inputFileStream.Close();
                    }

                    // Completion is judged by bytes the callbacks confirmed, not by bytes handed
                    // to streams.
                    _uploadcomplete = _totalsize == _currentposition;

                    _updatetimer.Change(-1, -1);
                    UpdateCallback(wrapper);

                    if (ProgressChanged != null)
                        ProgressChanged(this);

                    // The non-finalized CRC is saved so a later resume can continue it. Only the
                    // in-memory copies are finalized for comparison with the server.
                    _filedata.Checksum = _checksum;

                    _usersession.MetadataHandler.SaveFileDataReal(_filedata);

                    _checksum = Crc32Calc.GetFinalChecksum(_checksum);

                    _oldchecksum = Crc32Calc.GetFinalChecksum(_oldchecksum);

                    // Abort flags are cleared only after a run that was not aborted. An aborted
                    // run keeps them for DataFinalized and Retry.
                    if (!Aborted)
                    {
                        _completed = true;
                        ResetAbortFlag();
                    }
                }
                finally
                {
                    buffer.Dispose();

                    for (var i = 0; i < waitEvents.Length; i++)
                    {
                        waitEvents[i].Close();
                    }

                    _updatetimer.Change(-1, -1);
                    _updatetimer.Dispose();

                    // Always close the data port, no matter what!
                    CloseDataPort();
                }

                _usersession.LogEvent(this, string.Format("Uploaded from {0} To {1} in {2} Seconds", fromPos, _currentposition, (DateTime.Now - entered).TotalSeconds));

                // Returning false leaves UploadComplete as the next request.
                return false;
            }
            catch (Exception ex)
            {
                LogEvent(ex.ToString());
                return false;
            }
            finally
            {
                // Releases any HardAbort caller waiting on this upload, then drops the event so
                // later aborts do not wait.
                _resetevent.Set();
                _resetevent.Close();
                _resetevent = null;

                _inprocess = false;
            }
        }

        /// <summary>
        /// Handles a server request to retry. It closes the data stream, clears the stored checksum
        /// and clears _message, so the next read of Message starts over from a fresh details
        /// request.
        /// </summary>
        private bool Retry()
        {
            if (Aborted)
            {
                if (TransferFinished != null)
                    TransferFinished(this, false, AbortReason);

                LogEvent("Exiting retry because state is aborted");

                return true;
            }

            // Asks for the open data stream to be closed before the record is reloaded.
            GetAdditionalData(new Message(MessageCode.CloseStream));

            _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);

            if (_filedata == null || _filedata.Deleted)
            {
                if (TransferFinished != null)
                    TransferFinished(this, false, TransferFailedReason.FileDeleted);

                LogEvent("Exiting because _filedata is null or the file is deleted");

                return true;
            }

            // A file the metadata handler no longer wants transferred ends quietly with reason
            // None.
            if (!_usersession.MetadataHandler.ShouldTransfer(_filedata))
            {
                if (TransferFinished != null)
                    TransferFinished(this, false, TransferFailedReason.None);

                return true;
            }

            // A zero checksum makes the next UploadDetails start the CRC fresh instead of resuming
            // it.
            _filedata.Checksum = 0;

            _usersession.MetadataHandler.SaveFileData(_filedata);

            if (_filedata.Backup)
            {
                if (!_usersession.MetadataHandler.CheckBackupFileExists(_filedata))
                {
                    Fail(TransferFailedReason.FileDeleted);
                    return true;
                }

                if (!_usersession.MetadataHandler.CheckBackupFileDetails(_filedata))
                {
                    LogEvent("Backup item has changed. requeuing hash for ID {0}", _filedata.Id);

                    // File has changed since this was requested. File ID stays the same, but the dataId has.
                    // Set the hash to null
                    _filedata.Hash = null;
                    _usersession.MetadataHandler.SaveFileData(_filedata);

                    var dataTransferObject = new FileContentsChangeObject(_usersession, _filedata.Id, _filedata.Path);

                    Transmit(new SyncItem(dataTransferObject));

                    Fail(TransferFailedReason.FileChanged);

                    return true;
                }
            }

            _uploadcomplete = false;

            HardAborted = true;

            _message = null;

            return true;
        }

        public bool IsPartialTransfer
        {
            get { return false; }
        }

        public bool InProcess
        {
            get { return _inprocess; }
        }

        /// <summary>
        /// Percentage of confirmed bytes, clamped to 0–100. For example, 600,000 of 1,200,000 gives
        /// 50, and a finished upload always reports 100.
        /// </summary>
        public int PercentComplete
        {
            get
            {
                if (_completed)
                {
                    return 100;
                }

                var a = (int)(((double)_currentposition / (double)_totalsize) * 100);

                if (a < 0)
                {
                    return 0;
                }

                return a > 100 ? 100 : a;
            }
        }

        /// <summary>
        /// Average of the recorded speed samples in bytes per second. It returns 0 before the first
        /// sample and while uploads are paused.
        /// </summary>
        public long CurrentBps
        {
            get
            {
                if (rollingBps.Length == 0)
                {
                    return 0;
                }

                bool iscurrentlypaused = IsBackup ? !_synchronisationHandler.BackupUploadsPaused.IsSet : !_synchronisationHandler.UploadPaused.IsSet;

                if (iscurrentlypaused)
                {
                    return 0;
                }

                long sum = 0;
                short count = 0;
                // Slots still at -1 hold no sample and are skipped, so the average covers only
                // real samples.
                for (short i = 0; i < ROLLINGBPSSIZE; i++)
                {
                    if (rollingBps[i] >= 0)
                    {
                        sum += rollingBps[i];
                        count++;
                    }
                }

                var calc = count == 0 ? 0 : (sum / count);

                return calc < 0 ? 0 : calc;
            }
        }

        public long TotalSize
        {
            get { return _totalsize; }
        }

        public long CurrentPosition
        {
            get { return _currentposition; }
        }

        public long Size
        {
            get { return _size; }
        }

        /// <summary>
        /// True if either a hard or a soft abort is pending. ResetAbortFlag clears both.
        /// </summary>
        public bool Aborted
        {
            get { return HardAborted || SoftAborted; }
        }

        public bool HardAborted { get; private set; }

        public bool SoftAborted { get; private set; }

        /// <summary>
        /// Before any record is loaded this gives the path captured at construction. Otherwise
        /// backup items use their data path and other items their normal path.
        /// </summary>
        public String Path
        {
            get { return _filedata == null ? _path : (_filedata.Backup ? _filedata.FullDataPath : _filedata.Path); }
        }

        public void HardAbort(bool fromFilesystem)
        {
            HardAbort(true, fromFilesystem);
        }

        /// <summary>
        /// Sets the hard-abort flag and reason at most once. With wait set and an upload running,
        /// it releases the pause event so a paused loop can notice the abort, waits for the upload
        /// to finish, and then restores the pause.
        /// </summary>
        public void HardAbort(bool wait, bool fromFilesystem)
        {
            if (HardAborted)
            {
                return;
            }

            LogEvent("Aborting and waiting");

            AbortReason = fromFilesystem ? TransferFailedReason.AbortFilechange : TransferFailedReason.AbortProgramming;
            HardAborted = true;

            ResetSendCount();

            // Without wait, the flag alone stops the loop at its next check and stops write
            // callbacks from chaining further writes.
            if (!wait)
            {
                return;
            }

            try
            {
                // Copied locally because UploadDetails sets the field to null in its final block.
                var resetevent = _resetevent;

                if (resetevent != null)
                {
                    var set = false;

                    // Releasing the pause event wakes the loop's WaitOne. The flag records that
                    // this method set it, so it resets only a pause it lifted itself.
                    if (IsBackup)
                    {
                        if (!_synchronisationHandler.BackupUploadsPaused.IsSet)
                        {
                            set = true;
                            _synchronisationHandler.BackupUploadsPaused.Set();
                            Thread.Sleep(0);
                        }
                    }
                    else if (!_synchronisationHandler.UploadPaused.IsSet)
                    {
                        set = true;
                        _synchronisationHandler.UploadPaused.Set();
                        Thread.Sleep(0);
                    }

                    try
                    {
                        resetevent.WaitOne();
                    }
                    catch (ObjectDisposedException)
                    {
                        // The upload loop has already left and closed the event.
                    }

                    // Restores the paused state after the upload has exited, so other transfers
                    // stay paused.
                    if (set && IsBackup)
                    {
                        _synchronisationHandler.BackupUploadsPaused.Reset();
                    }
                    else if (set)
                    {
                        _synchronisationHandler.UploadPaused.Reset();
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // Somebody killed the windows event. so be it.
            }
        }

        /// <summary>
        /// Soft abort only sets the flag and reason, without waiting. The upload loop stops after
        /// its current batch, and write callbacks still finish their chunks because they check only
        /// HardAborted.
        /// </summary>
        public void SoftAbort(bool isPriority)
        {
            SoftAborted = true;
            AbortReason = isPriority ? TransferFailedReason.AbortPriorityConnection : TransferFailedReason.AbortOther;
        }

        public void ResetAbortFlag()
        {
            HardAborted = SoftAborted = false;
        }

        public void Fail(TransferFailedReason reason)
        {
            if (TransferFinished != null)
                TransferFinished(this, false, reason);
        }

        /// <summary>
        /// Splits a total rate cap evenly over the open streams, rounding down. For example,
        /// 1,000,000 over 3 streams gives 333,333 each. Before streams exist, the call does
        /// nothing.
        /// </summary>
        public void UpdateStream(long maxbps)
        {
            if (_streams == null)
            {
                return;
            }

            var num = (long)Math.Floor((double)maxbps / (double)_streams.Length);

            foreach (var stream in _streams)
            {
                stream.SetMaxBPS(num);
            }
        }

        #region ProgressChanged

        public event ProgressChangedDelegate ProgressChanged;

        #endregion

        #region TransferFinished

        public event TransferFinishedDelegate TransferFinished;

        #endregion

        public event TransferStartedDelegate TransferStarted;

        /// <summary>
        /// Stores the outcome and signals the wait object supplied by the session factory.
        /// </summary>
        public void Complete(bool success)
        {
            _success = success;
            _waitEvent.Set();
        }

        public bool Success
        {
            get { return _success; }
        }

        public override string LogName
        {
            get { return LOGNAME; }
        }

        #endregion
        #region File transfer callbacks
        /// <summary>
        /// Timer tick every 500 ms. It raises ProgressChanged when the position moved and records a
        /// speed sample on the first moving tick and then whenever the window exceeds 10 seconds.
        /// </summary>
        private void UpdateCallback(object state)
        {
            try
            {
                var wrapper = (LongWrapper)state;

                // The wrapper holds the position seen at the last tick, so ticks without progress
                // do nothing.
                if (wrapper.Value == _currentposition)
                {
                    return;
                }

                if (ProgressChanged != null)
                    ProgressChanged(this);

                if (rollingBps.Length == 0 || (DateTime.Now - _starttime).TotalSeconds > UPDATESPEEDWINDOW)
                {
                    if (rollingBps.Length == 0)
                    {
                        rollingBps = new long[ROLLINGBPSSIZE];
                        for (short i = 0; i < ROLLINGBPSSIZE; i++)
                        {
                            rollingBps[i] = -1;
                        }
                    }

                    // The write index wraps, so the ring keeps the 30 newest samples.
                    if (_speedPos >= ROLLINGBPSSIZE)
                    {
                        _speedPos = 0;
                    }

                    // A sample is bytes moved divided by seconds elapsed in the window. For
                    // example, 5,000,000 bytes over 12.5 seconds stores 400,000.
                    rollingBps[_speedPos++] = (long) ((_currentposition - _startpos) /
                                                      (DateTime.Now - _starttime).TotalSeconds);

                    _starttime = DateTime.Now;
                    _startpos = _currentposition;
                }
                wrapper.Value = _currentposition;

            }
            catch (Exception ex)
            {
                LogEvent(ex.ToString());
            }
        }

        /// <summary>
        /// Completion of one asynchronous write. It credits the bytes written, then either starts
        /// the next write for the chunk or signals the chunk's event so the batch wait can proceed.
        /// </summary>
        private void SendCallback(IAsyncResult asyn)
        {
            var state = asyn.AsyncState as UploadStateInfo;

            try
            {
                var written = state.Output.EndWrite(asyn);

                // A zero-byte write is treated as a dead stream. The exception path then signals
                // the event with bytes still remaining.
                if (written == 0)
                {
                    throw new TransmissionAbortedException();
                }

                Interlocked.Add(ref _currentposition, written);

                state.Offset += written;

                state.Remaining -= written;

                // Further writes are started only while not hard-aborted. A hard abort signals the
                // event with bytes left, which the loop treats as a stopped destination.
                if (state.Remaining > 0 && !HardAborted)
                {
                    var sendsize = state.Remaining < TCP_WINDOW_MAX ? state.Remaining : TCP_WINDOW_MAX;
                    var wait = state.Output.BeginWrite(state.Buffer.Buffer, state.Offset, sendsize, _sendCallback, state);

                    const int MAXWAIT = 60 * 1000; // 60 seconds
                    // This callback thread blocks for up to 60 seconds on the next write. If it
                    // never completes, the stream is closed so the waiting batch can end.
                    if (!wait.AsyncWaitHandle.WaitOne(MAXWAIT))
                    {
                        // Timeout.
                        // Something went wrong in the data port send. Abort the connection.
                        state.Output.Close();
                    }
                }
                else
                {
                    state.Evt.Set();
                }
            }
            catch (Exception ex)
            {
                // Any error still signals the chunk's event, because the upload loop waits on it
                // without a timeout.
                LogEvent(ex.ToString());
                try
                {
                    if (state != null)
                    {
                        if (state.Evt != null)
                        {
                            state.Evt.Set();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                try
                {
                    // On hard abort the event is signalled in every case, so the loop's wait is
                    // released however the write ended.
                    if (HardAborted)
                    {
                        if (state != null)
                        {
                            if (state.Evt != null)
                            {
                                state.Evt.Set();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion

        /// <summary>
        /// Progress of one stream's chunk within a batch. All streams in a batch share the same
        /// pooled buffer at different offsets.
        /// </summary>
        class UploadStateInfo
        {
            public ThrottledStreamWrapper Output;
            public MemBuffer Buffer;
            /// <summary>
            /// Buffer index of the next byte to write. It advances as writes complete.
            /// </summary>
            public int Offset;
            /// <summary>
            /// Bytes of the chunk not yet confirmed written. A value above zero after the batch
            /// wait stops the upload.
            /// </summary>
            public int Remaining;
            /// <summary>
            /// Per-stream event the upload loop waits on. It is signalled when the chunk completes
            /// or fails.
            /// </summary>
            public ManualResetEvent Evt;

            public UploadStateInfo(MemBuffer buffer, int offset, int size, ThrottledStreamWrapper output, ManualResetEvent evt)
            {
                Output = output;
                Buffer = buffer;
                Offset = offset;
                Remaining = size;
                Evt = evt;
            }
        }
    }
}
