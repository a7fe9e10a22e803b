/*
 * Uploads one local file to the server as a message-driven exchange. The Message property builds
 * the first request from stored metadata, and TransmissionComplete hands each server reply to a
 * handler that either leaves the next request in _message or ends the exchange. A full upload goes
 * from GetUploadDetails to UploadDetails; a partial one goes from PerformPartialUpload (block
 * hashes) to PartialUploadDetails. Both then stream bytes over several throttled connections while
 * keeping a running CRC32, and move on through UploadComplete and a finalize request to
 * DataFinalized. The send callbacks, a 500 ms timer and the sending thread share progress through
 * _currentposition. HardAbort can wait on _resetevent until the sending loop has left.
 */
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
using Gardalia.SocketClient;
using Gardalia.Synchronisation.DownSync;
namespace Gardalia.Synchronisation.DataTransfer {
    /// <summary>
    /// One instance keeps its state between replies: _message, the server's details, the running
    /// checksum and the abort flags. Setting _message to null makes the next Message read rebuild
    /// the request from freshly loaded metadata.
    /// </summary>
    public class DirectUploadObject : SyncObject, IDataTransferObject {
        private const string LOGNAME = "DirectUploadObject";
        /// <summary>
        /// Upper bound for a single BeginWrite. Each 512 KiB slice goes out as a chain of writes no
        /// larger than this, e.g. 524,288 bytes become eight writes of 65,535 and one of 8.
        /// </summary>
        private const int TCP_WINDOW_MAX = 65535;
        public const int STAGING_BUFFER_SIZE = 10485760;
        /// <summary>
        /// Number of speed samples kept in rollingBps; CurrentBps averages those that have been
        /// written.
        /// </summary>
        private const short ROLLINGBPSSIZE = 30;
        /// <summary>
        /// Seconds between speed samples in UpdateCallback. The Message getter also uses it as the
        /// limit on send attempts while the local file is missing.
        /// </summary>
        private const int UPDATESPEEDWINDOW = 10;
        /// <summary>
        /// Chunk size for reading the file while hashing partial-upload blocks.
        /// </summary>
        private const int READ_BUFFER = 1024;
        private Message _message;
        private UploadDetails _uploaddetails;
        private GardaliaFileData _filedata;
        private string _displayname = string.Empty;
        private bool _retry = false;
        /// <summary>
        /// Set once the data is known to be on the server; PercentComplete then reports 100
        /// whatever the position.
        /// </summary>
        private bool _completed = false;
        /// <summary>
        /// True only when the sending loop's confirmed byte count reached the total. DataFinalized
        /// uses it to choose between success and another round.
        /// </summary>
        private bool _uploadcomplete = false;
        /// <summary>
        /// Exists only while a sending loop runs. The loop's finally sets and closes it, so
        /// HardAbort can block on it until the loop has ended.
        /// </summary>
        private ManualResetEvent _resetevent;
        private long _totalsize = 0;
        /// <summary>
        /// Bytes confirmed sent, starting from the server's current size. SendCallback adds to it
        /// from pool threads with Interlocked, while UpdateCallback and the properties read it.
        /// </summary>
        private long _currentposition = 0;
        private long _size;
        private bool _success = false;
        private string _fileid;
        private IWaitObject _waitEvent;
        /// <summary>
        /// One throttled stream per upload connection, as returned by SendAdditionalData;
        /// UpdateStream divides the rate limit among them.
        /// </summary>
        private ThrottledStreamWrapper[] _streams = null;
        private AsyncCallback _sendCallback = null;
        /// <summary>
        /// Start of the current speed window. UpdateCallback measures the bytes sent since
        /// _startpos over the time since _starttime, and the loop restarts both after it has been
        /// held at the gate.
        /// </summary>
        private DateTime _starttime;
        private long _startpos;
        private Timer _updatetimer = null;
        private string _path;
        private int _connectioncount = 1;
        /// <summary>
        /// True while UploadDetails or PartialUploadDetails is inside its sending block; exposed as
        /// InProcess.
        /// </summary>
        private bool _inprocess = false;
        /// <summary>
        /// Tracks connection drops. The first drop requeues with the same cached message, and a
        /// second drop in a row clears it. Any reply resets the flag.
        /// </summary>
        private bool _resend = false;
        /// <summary>
        /// Set after a server Error so the rebuilt request skips the partial-upload path.
        /// </summary>
        private bool _forceFullUpload = false;
        private short _speedPos = 0;
        /// <summary>
        /// Empty until the first sample. After that it has 30 slots that start at -1, which
        /// CurrentBps treats as unused.
        /// </summary>
        private long[] rollingBps = new long[0];
        private bool _isPartial = false;
        PartialUploadRule _rule = null;
        /// <summary>
        /// Block hashes from PerformPartialUpload. They feed the PartialFileStream and are sent
        /// again with FinalizePartialFileData.
        /// </summary>
        FileHashItem[] _partialhashes = null;
        PartialUploadDetails _pud = null;
        /// <summary>
        /// _checksum is the running CRC32 over every byte sent, and _oldchecksum is its value
        /// before the last round. Both are finalised after the loop so UploadComplete can accept a
        /// server checksum that matches either.
        /// </summary>
        private uint _checksum = 0;
        private uint _oldchecksum = 0;
        /// <summary>
        /// Reported through TransferFinished when an aborted upload ends; HardAbort and SoftAbort
        /// set it.
        /// </summary>
        private TransferFailedReason AbortReason = TransferFailedReason.AbortOther;
        /// <summary>
        /// The upload source path comes from the first Upload change's OldName, or from FileName
        /// when there is no such change. _size is read from disk only if that file exists;
        /// otherwise it stays 0 until the Message getter sets it.
        /// </summary>
        public DirectUploadObject(IUserSession session, GardaliaFileData filedata)
            : base(session, filedata.Id) {
            // Starts unset and is set by Complete.
            _waitEvent = session.Factory.GetWaitObject(false);
            _filedata = filedata;
            _fileid = _filedata.Id;
            _displayname = string.Format(GetResourceString("FileUpload_Uploading"), _filedata.FileName);
            LogEvent("Upload for {0}", filedata.FileName);
            _sendCallback = new AsyncCallback(SendCallback);
            var change = filedata.FindFirstChangeType(ChangeType.Upload);
            _path = change != null ? change.OldName : filedata.FileName;
            if (change != null) {
                var file = _usersession.SystemTools.UnicodePathTools.GetFileInfo(change.OldName);
                if (file.Exists) {
                    _size = file.Length;
                }
            }
        }
        public bool Equals(IDataTransferObject other) {
            return base.Equals(other);
        }
        public override string DisplayName {
            get {
                return _displayname;
            }
        }
        public override SyncDirection Direction {
            get {
                return SyncDirection.Up;
            }
        }
        /// <summary>
        /// Returns the cached request while _message is set. Otherwise it reloads the file's
        /// metadata, checks it against the disk and builds a new request. A null result means
        /// nothing is sent this time; in the invalid-metadata cases TransferFinished has already
        /// been raised with the reason.
        /// </summary>
        public override Message Message {
            get {
                Message result;
                if (_message == null) {
                    var ld = _usersession.MetadataHandler.LoadFileData(_fileid);
                    // The order of the checks decides the reason reported: a missing or deleted
                    // record gives FileDeleted, an empty hash gives FileChanged, and a duplicate
                    // ends with reason None.
                    if ((ld == null) || ld.Deleted || string.IsNullOrEmpty(ld.Hash) || ld.Duplicate) {
                        var reason = TransferFailedReason.Unknown;
                        if (ld == null) {
                            reason = TransferFailedReason.FileDeleted;
                            LogEvent("Returning null because filedata was null");
                        } else if (ld.Deleted) {
                            reason = TransferFailedReason.FileDeleted;
                            LogEvent("Filedata was deleted");
                        } else if (string.IsNullOrEmpty(ld.Hash)) {
                            reason = TransferFailedReason.FileChanged;
                            LogEvent("Filedata has no hash");
                        } else if (ld.Duplicate) {
                            reason = TransferFailedReason.None;
                            LogEvent("Filedata is marked as a duplicate");
                        }
                        if (TransferFinished != null) {
                            TransferFinished(this, false, reason);
                        }
                        result = null;
                    } else {
                        // Only files with a pending Upload change are sent. Without one the getter
                        // returns null and raises no event.
                        if (ld.ChangeLogContains(ChangeType.Upload)) {
                            var change = ld.FindFirstChangeType(ChangeType.Upload);
                            var fileinfo = _usersession.SystemTools.UnicodePathTools.GetFileInfo(change.OldName);
                            if (!fileinfo.Exists) {
                                // A SendCount above 10 ends the attempts. Up to then each miss
                                // requeues the item and returns null for this pass.
                                if (SendCount > UPDATESPEEDWINDOW) {
                                    LogEvent("File still doesn't exist after 10 tries, exiting");
                                    result = null;
                                } else {
                                    ReQueue();
                                    LogEvent("File doesn't exist, retrying");
                                    result = null;
                                }
                            } else {
                                // The stored size and modified time must still match the disk. The
                                // time is compared in the DateTimeKind of the stored value, so a
                                // UTC record is checked against the UTC write time. Any difference
                                // means the hash is stale.
                                if (ld.Size != fileinfo.Length || ((ld.ModifiedDate.Kind == DateTimeKind.Local) && (ld.ModifiedDate != fileinfo.LastWriteTime)) ||
                                    ((ld.ModifiedDate.Kind == DateTimeKind.Utc) && (ld.ModifiedDate != fileinfo.LastWriteTime.ToUniversalTime()))) {
                                    // The hash is cleared and the file handed to a
                                    // DirectUploadChangeObject so it is hashed again. Until then,
                                    // a later getter call stops at the empty-hash check.
                                    ld.Hash = null;
                                    _usersession.MetadataHandler.SaveFileData(ld);
                                    LogEvent("File has changed, requeuing hash for {0}", ld.Id);
                                    Transmit(new Gardalia.Synchronisation.SyncItem(new DirectUploadChangeObject(_usersession, ld.Id, ld.Path)));
                                    result = null;
                                } else {
                                    _size = fileinfo.Length;
                                    _path = change.OldName;
                                    // Current and total size are both passed as the disk length;
                                    // the server's reply supplies the point to resume from.
                                    _uploaddetails = new UploadDetails(ld.DataId, _size, _size, ld.Hash, ld.Id, ld.FullChecksum, ld.Backup);
                                    // The partial path is tried only when the metadata handler
                                    // allows it. That call also fills _rule with the block rule
                                    // PerformPartialUpload uses.
                                    if (!_forceFullUpload && _usersession.MetadataHandler.ShouldAttemptPartialUpload(_filedata, out _rule)) {
                                        _message = new Message(MessageCode.PerformPartialUpload, new FileId(_filedata.Id, ld.Backup));
                                    } else {
                                        _message = new Message(MessageCode.GetUploadDetails, _uploaddetails);
                                    }
                                    result = _message;
                                }
                            }
                        } else {
                            result = null;
                        }
                    }
                } else {
                    result = _message;
                }
                return result;
            }
        }
        /// <summary>
        /// On a dropped connection the item is always requeued as hard-aborted. _resend alternates,
        /// so the first drop retries with the cached message and the next consecutive drop forces
        /// the message to be rebuilt. Other failures go to the base class.
        /// </summary>
        public override void TransmissionFail(FailureReason reason, string message) {
            if (reason == FailureReason.ConnectionTerminated) {
                if (TransferFinished != null) {
                    TransferFinished(this, false, TransferFailedReason.Connection);
                }
                if (!_resend) {
                    HardAborted = true;
                    ReQueue();
                    _resend = true;
                } else {
                    _message = null;
                    HardAborted = true;
                    ReQueue();
                    _resend = false;
                }
            } else {
                if (TransferFinished != null) {
                    TransferFinished(this, false, TransferFailedReason.Unknown);
                }
                base.TransmissionFail(reason, message);
            }
        }
        public override bool TransmissionComplete(Message msg) {
            // Any reply clears the drop flag, so only back-to-back connection failures rebuild the
            // message.
            _resend = false;
            // The base result is replaced by the handler chosen below. The handlers return false
            // only after leaving the next request in _message; true ends this exchange.
            var result = base.TransmissionComplete(msg);
            switch (msg.Code) {
                case MessageCode.DataExists:
                    result = DataExists(msg);
                    break;
                case MessageCode.Retry:
                    result = Retry();
                    break;
                case MessageCode.DataChanged:
                    result = DataChanged();
                    break;
                case MessageCode.FileDeleted:
                    result = FileDeleted();
                    break;
                case MessageCode.UploadDetails:
                    result = UploadDetails(msg);
                    break;
                case MessageCode.PartialUploadDetails:
                    result = PartialUploadDetails(msg);
                    break;
                case MessageCode.UploadComplete:
                    result = UploadComplete(msg);
                    break;
                case MessageCode.FileDataFinalized:
                    result = DataFinalized();
                    break;
                case MessageCode.PerformPartialUpload:
                    result = PerformPartialUpload(msg);
                    break;
                // The server declined the partial path, so the full-upload request built in the
                // getter is sent instead.
                case MessageCode.DontPerformPartialUpload:
                    _message = new Message(MessageCode.GetUploadDetails, _uploaddetails);
                    result = false;
                    break;
                // Reply to the thumbnail sent from DataFinalized; nothing follows it.
                case MessageCode.ThumbnailSet:
                    result = true;
                    break;
                case MessageCode.SignatureResult:
                    result = SignatureResult(msg);
                    break;
                case MessageCode.DataLocked:
                    if (TransferFinished != null) {
                        TransferFinished(this, false, TransferFailedReason.DataLocked);
                    }
                    LogEvent("Receieved DataLocked, exiting");
                    result = true;
                    break;
                // The request is rebuilt on the next pass with _forceFullUpload set. From then on
                // the partial path is skipped and IsPartialTransfer is false.
                case MessageCode.Error:
                    if (TransferFinished != null) {
                        TransferFinished(this, false, TransferFailedReason.Unknown);
                    }
                    _message = null;
                    _forceFullUpload = true;
                    ReQueue();
                    result = true;
                    break;
                default:
                    LogEvent("Exiting with unhandled response: {0}", msg.Code);
                    result = true;
                    break;
            }
            return result;
        }
        /// <summary>
        /// Hashes the local file in blocks and answers with a FileCompareHashList. Its first item
        /// is the FileId, followed by one FileHashItem per block in file order. The server's answer
        /// goes to PartialUploadDetails. A zero-length file yields a list holding only the FileId.
        /// </summary>
        private bool PerformPartialUpload(Message msg) {
            var messages = new List<ITransmittable>();
            var fileid = new FileId(_filedata.Id, _filedata.Backup);
            messages.Add(fileid);
            var change = _filedata.FindFirstChangeType(ChangeType.Upload);
            var path = change.OldName;
            var buffer = new byte[READ_BUFFER];
            using (var source = _usersession.MetadataHandler.OpenFile(path, false, false, false)) {
                try {
                    while (source.Position < source.Length) {
                        long currentposition = 0;
                        var startpos = source.Position;
                        // A fixed rule gives the block size in bytes, capped at what is left, so
                        // the last block never reaches past the end.
                        var blocksize = Math.Min((int)_rule.BlockSize, source.Length - source.Position);
                        // In percentage mode the size is that share of the whole file. With
                        // BlockSize 10 and a 1,000,000-byte file, each block is 100,000 bytes and
                        // ten blocks are hashed.
                        if (_rule.BlockSizeType == PartialUploadRule.BlockSizeTypes.InPercentage) {
                            blocksize = Math.Min((long)((_rule.BlockSize / 100d) * source.Length), source.Length - source.Position);
                        }
                        // A size below one byte would never move on, so such a block takes one
                        // read chunk.
                        if (blocksize < 1) {
                            blocksize = Math.Min(READ_BUFFER, source.Length - source.Position);
                        }
                        var sha256 = new System.Security.Cryptography.SHA256Managed();
                        var dummy = new byte[READ_BUFFER];
                        // This reads in 1 KiB chunks until the block length is reached. The last
                        // chunk is cut short, so a block's hash covers exactly its size.
                        while (source.Position < source.Length) {
                            var read = 0;
                            // Each read asks for no more than the bytes still missing from the
                            // block. For a 2,500-byte block the reads are 1,024, 1,024 and 452,
                            // and the third one finalises the hash.
                            read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, blocksize - currentposition));
                            currentposition += read;
                            if (currentposition < blocksize) {
                                sha256.TransformBlock(buffer, 0, read, dummy, 0);
                            } else {
                                sha256.TransformFinalBlock(buffer, 0, read);
                                break;
                            }
                        }
                        var result = sha256.Hash;
                        // Offset and Size tie each hash to its byte range in the file.
                        var item = new FileHashItem { Hash = result, Offset = startpos, Size = blocksize };
                        messages.Add(item);
                    }
                } finally {
                    source.Close();
                }
            }
            _message = new Message(MessageCode.FileCompareHashList, messages.ToArray());
            // Index 0 is the FileId, so the range from index 1 keeps only the hash items.
            _partialhashes = messages.GetRange(1, messages.Count - 1).ConvertAll(m => (FileHashItem)m).ToArray();
            var retVal = false;
            return retVal;
        }
        /// <summary>
        /// Handles the server's answer to the hash list. It sends the bytes the server still needs
        /// through a PartialFileStream built from _partialhashes, using the same multi-connection
        /// loop as UploadDetails. An UploadComplete request is placed in _message first, so every
        /// false return continues with it.
        /// </summary>
        private bool PartialUploadDetails(Message msg) {
            _isPartial = true;
            if (TransferStarted != null) {
                TransferStarted(this);
            }
            _completed = false;
            _pud = new PartialUploadDetails(msg.Data[0]);
            var partialData = _pud.PartialData;
            var newData = _pud.NewData;
            _message = new Message(MessageCode.UploadComplete);
            _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
            // If the metadata handler says the file should not be transferred, the prepared
            // UploadComplete request is sent without any data.
            if (!_usersession.MetadataHandler.ShouldTransfer(_filedata)) {
                return false;
            }
            // A new DataId means any stored progress belongs to other data. The checksum is zeroed
            // both on disk and in this copy, so the running CRC below starts afresh.
            if (_filedata.DataId != newData.DataId) {
                UpdateDataId(newData.DataId);
                _filedata.Checksum = 0;
            }
            // A hash that differs from the server's means the file changed after hashing. A
            // FileUploadObject is queued for it and this exchange ends.
            if (!StringsMatch(_filedata.Hash, newData.Hash)) {
                if (TransferFinished != null) {
                    TransferFinished(this, false, TransferFailedReason.FileChanged);
                }
                QueueUpload(new FileUploadObject(_usersession, _filedata));
                LogEvent("Exiting because hashes do not match");
                return true;
            }
            // From here until the final finally block, HardAbort can wait on this event for the
            // loop to stop.
            _resetevent = new ManualResetEvent(false);
            try {
                DetailsRetrieved();
                var datasize = partialData.CurrentSize;
                _currentposition = partialData.CurrentSize;
                var totalsize = partialData.Size;
                _totalsize = partialData.Size;
                _size = partialData.Size;
                // The stored running CRC is resumed only when both it and the server's partial
                // checksum are nonzero. Otherwise the CRC starts from its start value.
                _checksum = (uint)((_filedata.Checksum == 0 || partialData.PartialChecksum == 0) ? Crc32Calc.ChecksumStart() : _filedata.Checksum);
                // A nonzero server checksum that differs from the local running value means the
                // bytes on the server do not match, so block signatures are generated instead of
                // sending data. With no stored value, the start value is what gets compared.
                if ((decimal)_checksum != partialData.PartialChecksum && partialData.PartialChecksum != 0) {
                    return HandleChecksumMismatch(partialData);
                }
                _connectioncount = _usersession.Config.UploadConnections;
                // One connection per started 512 KiB still to send, capped by the configured
                // count. With 4 allowed and 1,000,000 bytes left, ceil(1.91) gives 2. A finished
                // file gives 0, which is raised to 1 below.
                _connectioncount = (int)Math.Min(_connectioncount, Math.Ceiling((partialData.Size - partialData.CurrentSize) / (512d * 1024)));
                if (_connectioncount < 1) {
                    _connectioncount = 1;
                }
                var uploadmsg = new Message(MessageCode.UploadFileDataV2, partialData, new LongWrapper(_connectioncount));
                if (ProgressChanged != null) {
                    ProgressChanged(this);
                }
                // Sends the upload request and gets back one writable stream per connection.
                // Without any stream, the transfer ends as a connection failure.
                _streams = SendAdditionalData(uploadmsg, ReadMode.Write);
                if ((_streams == null) || (_streams.Length == 0)) {
                    LogEvent("Returning because stream was null");
                    if (TransferFinished != null) {
                        TransferFinished(this, false, TransferFailedReason.Connection);
                    }
                    return true;
                }
                // Events start set so WaitAll does not hang on streams that get no slice in a
                // round. A stream's event is reset when it gets work, and SendCallback sets it
                // again.
                var events = new ManualResetEvent[_streams.Length];
                for (var i = 0; i < events.Length; i++) {
                    events[i] = new ManualResetEvent(true);
                }
                var states = new UploadStateInfo[_streams.Length];
                var reset = new List<WaitHandle>();
                // One pooled buffer is shared by all streams; stream j sends from offset j ×
                // 524,288 of it.
                var origbuffer = _synchronisationHandler.Bufferpool.GetNextFreeBuffer();
                var dataerror = false;
                _startpos = _currentposition;
                _starttime = DateTime.Now;
                var position = _currentposition;
                if (ProgressChanged != null) {
                    ProgressChanged(this);
                }
                _inprocess = true;
                var wrapper = new LongWrapper(Interlocked.Read(ref _currentposition));
                // The timer samples progress every 500 ms through UpdateCallback; wrapper holds
                // the position seen at the last sample.
                _updatetimer = new Timer(UpdateCallback, wrapper, 500, 500);
                try {
                    using (var source = new PartialFileStream(_usersession.MetadataHandler.OpenFile(_filedata, false, false), _partialhashes)) {
                        source.Seek(position, SeekOrigin.Begin);
                        while ((position < totalsize) && (!Aborted)) {
                            // Each round reads up to 512 KiB per stream. With 2 streams and
                            // 1,200,000 bytes left, the first round reads 1,048,576 bytes and each
                            // stream gets 524,288. The second round reads 151,424 and only stream
                            // 0 gets work.
                            var totalread = (int)(((totalsize - position) < (_streams.Length * 524288L)) ? totalsize - position : (_streams.Length * 524288L));
                            var read = source.Read(origbuffer.Buffer, 0, totalread);
                            // A read may return fewer bytes than asked, so this loop fills the
                            // round. If the file ends first, the exception ends the transfer
                            // through the outer catch.
                            while (read < totalread) {
                                var n = source.Read(origbuffer.Buffer, read, totalread - read);
                                if (n == 0) {
                                    throw new Exception("Unexpected end of stream");
                                }
                                read += n;
                            }
                            reset.Clear();
                            for (int j = 0; j < _streams.Length; j++) {
                                // Clearing the slot first keeps a previous round's state out of
                                // the Remaining check below.
                                states[j] = null;
                                if (position == totalsize) {
                                    break;
                                }
                                var size = (int)(((totalsize - position) < 524288L) ? totalsize - position : 524288L);
                                var offset = j * 524288;
                                states[j] = new UploadStateInfo(origbuffer, offset, size, _streams[j], events[j]);
                                events[j].Reset();
                                // Only the first write of a slice starts here. SendCallback chains
                                // the rest of the slice in pieces of at most 65,535 bytes.
                                var amt = (states[j].Remaining < TCP_WINDOW_MAX) ? states[j].Remaining : TCP_WINDOW_MAX;
                                try {
                                    var result = states[j].Output.BeginWrite(states[j].Buffer.Buffer, states[j].Offset, amt, _sendCallback, states[j]);
                                    reset.Add(result.AsyncWaitHandle);
                                } catch {
                                    events[j].Set();
                                    break;
                                }
                                position += size;
                            }
                            var resetevents = reset.ToArray();
                            if (resetevents.Length > 0) {
                                // Waits up to 60 seconds for the first write of each slice. On
                                // timeout the loop stops, and the upload counts as incomplete
                                // because the position has not reached the total.
                                var complete = WaitHandle.WaitAll(resetevents, 60000, false);
                                if (!complete) {
                                    break;
                                }
                            }
                            // Then waits for each slice to finish its whole chain of writes.
                            WaitHandle.WaitAll(events);
                            foreach (var state in states) {
                                if (state == null) {
                                    continue;
                                }
                                if (state.Remaining > 0) {
                                    dataerror = true;
                                    break;
                                }
                            }
                            if (dataerror) {
                                break;
                            }
                            _oldchecksum = _checksum;
                            // The CRC advances only after a round in which every slice reported
                            // nothing remaining. It covers exactly the bytes read for that round.
                            _checksum = Crc32Calc.GetCrcValue(_checksum, 0, origbuffer.Buffer, (uint)totalread);
                            // isrunning is true when the gate event is not set. The timer is then
                            // stopped, WaitOne below blocks until the gate is set, and the speed
                            // window restarts afterwards so the time held does not lower the
                            // measured speed.
                            var isrunning = IsBackup ? (!_synchronisationHandler.BackupUploadsPaused.IsSet) : (!_synchronisationHandler.UploadPaused.IsSet);
                            if (isrunning) {
                                _updatetimer.Change(-1, -1);
                            }
                            if (IsBackup) {
                                _synchronisationHandler.BackupUploadsPaused.WaitOne();
                            } else {
                                _synchronisationHandler.UploadPaused.WaitOne();
                            }
                            
                            if (isrunning) {
                                _startpos = Interlocked.Read(ref _currentposition);
                                _starttime = DateTime.Now;
                                wrapper.Value = Interlocked.Read(ref _currentposition);
                                _updatetimer.Change(500, 500);
                                foreach (var stream in _streams) {
                                    stream.ResetCounters();
                                }
                            }
                        }
                    }
                    // Complete only if the callbacks' byte total reached the full size. An abort,
                    // a timeout or a data error leaves it false.
                    _uploadcomplete = (totalsize == _currentposition);
                    _updatetimer.Change(-1, -1);
                    // One last sample after the timer stops, so listeners see the final position.
                    UpdateCallback(wrapper);
                    if (ProgressChanged != null) {
                        ProgressChanged(this);
                    }
                    // The running, unfinalised CRC is what gets stored, so a later upload can
                    // resume it. Only the in-memory values are finalised, for the comparison in
                    // UploadComplete.
                    _filedata.Checksum = _checksum;
                    _usersession.MetadataHandler.SaveFileDataReal(_filedata);
                    _checksum = Crc32Calc.GetFinalChecksum(_checksum);
                    _oldchecksum = Crc32Calc.GetFinalChecksum(_oldchecksum);
                    if (!Aborted) {
                        ResetAbortFlag();
                    }
                } finally {
                    // Whether the loop ended normally or by exception, the pooled buffer, events
                    // and timer are released and the data port closed.
                    origbuffer.Dispose();
                    foreach (var evt in events) {
                        evt.Close();
                    }
                    _updatetimer.Change(-1, -1);
                    _updatetimer.Dispose();
                    CloseDataPort();
                }
                _usersession.LogEvent(this, string.Format("Uploaded from {0} To {1} in {2} Seconds", datasize, _currentposition, (DateTime.Now - _starttime).TotalSeconds));
                return false;
            } catch (Exception ex) {
                LogEvent(ex.ToString());
                return false;
            } finally {
                // Releases any HardAbort waiting on the event and clears the field, so later
                // aborts do not wait.
                _resetevent.Set();
                _resetevent.Close();
                _resetevent = null;
                _inprocess = false;
            }
        }
        /// <summary>
        /// Handles the server's answer to the signatures. The returned checksum is stored as the
        /// file's running CRC, then the item is hard-aborted with its message cleared so the next
        /// pass starts from a rebuilt request. The returned position is only logged here.
        /// </summary>
        private bool SignatureResult(Message msg) {
            var newchecksum = new LongWrapper(msg.Data[0]);
            var newpos = new LongWrapper(msg.Data[1]);
            _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
            if ((_filedata == null) || _filedata.Deleted) {
                if (TransferFinished != null) {
                    TransferFinished(this, false, TransferFailedReason.FileDeleted);
                }
                LogEvent("Exiting because the filedata is null");
                return true;
            }
            _filedata.Checksum = (ulong)newchecksum.Value;
            _usersession.MetadataHandler.SaveFileData(_filedata);
            LogEvent("Checksums received, will resume from {0}", newpos.Value);
            _uploadcomplete = false;
            HardAborted = true;
            _message = null;
            return true;
        }
        /// <summary>
        /// Builds CRC signatures over the first CurrentSize bytes of the local file. The CRC runs
        /// across the whole prefix rather than restarting per block. A (crc, position) pair is
        /// recorded at every block boundary and at the end of the prefix.
        /// </summary>
        private bool HandleChecksumMismatch(UploadDetails details) {
            var datasize = details.CurrentSize;
            _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
            if ((_filedata == null) || _filedata.Deleted) {
                if (TransferFinished != null) {
                    TransferFinished(this, false, TransferFailedReason.FileDeleted);
                }
                LogEvent("Exiting because the filedata is null");
                return true;
            } 
            ResetTimeouts(0);
            var buffer = _synchronisationHandler.Bufferpool.GetNextFreeBuffer();
            // Blocks are at least one buffer long and about 1% of the prefix, rounded down to
            // whole buffers. With a 1,048,576-byte buffer and a 300,000,000-byte prefix, 3,000,000
            // becomes 2,097,152.
            var blocksize = Math.Max(buffer.Buffer.Length, datasize / 100);
            if ((blocksize % buffer.Buffer.Length) != 0) {
                var numbuffers = (int)(blocksize / buffer.Buffer.Length);
                blocksize = numbuffers * buffer.Buffer.Length;
            }
            LogEvent("Checksum does not match, generating signatures");
            var signatures = new SignaturePairs(blocksize);
            long position = 0;
            uint currentcrc = Crc32Calc.ChecksumStart();
            var change = _filedata.FindFirstChangeType(ChangeType.Upload);
            var path = change.OldName;
            try {
            using (var source = _usersession.MetadataHandler.OpenFile(path, false, false, false)) {
                while ((position < datasize) && (!Aborted)) {
                    var totalread = (int)(((datasize - position) < buffer.Buffer.Length) ? datasize - position : buffer.Buffer.Length);
                    var read = source.Read(buffer.Buffer, 0, totalread);
                    // If the file is shorter than the prefix, the scan stops early and only the
                    // pairs recorded so far are sent.
                    if (read == 0) {
                        break;
                    }
                    currentcrc = Crc32Calc.GetCrcValue(currentcrc, 0, buffer.Buffer, (uint)read);
                    position += read;
                    // The block size is a multiple of the buffer length, so full reads land
                    // exactly on block boundaries.
                    if ((position == datasize) || ((position % blocksize) == 0)) {
                        signatures.UpdateBlocks(currentcrc, position);
                    }
                }
                source.Close();
            }
            } finally {
                buffer.Dispose();
            }
            // An abort during the scan ends the exchange without sending the signatures.
            if (Aborted) {
                return true;
            }
            LogEvent("Sending signatures to server");
            _message = new Message(MessageCode.SendSignatures, details, signatures);
            return false;
        }
        /// <summary>
        /// Handles the server's finalisation reply with one of three outcomes. After an abort it
        /// reports the abort reason and rebuilds the request. After an incomplete transfer it sets
        /// up another round. After a complete one it reports success, checks the server's copy,
        /// sends a thumbnail if needed and clears the local cache.
        /// </summary>
        private bool DataFinalized() {
            if (_filedata == null) {
                if (TransferFinished != null) {
                    TransferFinished(this, false, TransferFailedReason.FileDeleted);
                }
                LogEvent("Exiting because the filedata is null");
                return true;
            } 
            // For an abort, the reason set by HardAbort or SoftAbort is reported. The file is sent
            // back for hashing if it changed on disk; otherwise only the message is cleared, so
            // the next pass asks for upload details again.
            if (Aborted) {
                ResetSendCount();
                LogEvent("Resetting message");
                _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
                if ((_filedata == null) || _filedata.Deleted) {
                    if (TransferFinished != null) {
                        TransferFinished(this, false, TransferFailedReason.FileDeleted);
                    }
                    LogEvent("Exiting because the file has been deleted");
                    return true;
                }
                _filedata = _usersession.MetadataHandler.LoadFileData(_filedata.Id);
                if ((_filedata == null) || _filedata.Deleted) {
                    if (TransferFinished != null) {
                        TransferFinished(this, false, TransferFailedReason.FileDeleted);
                    }
                    return true;
                }
                if (TransferFinished != null) {
                    TransferFinished(this, false, AbortReason);
                }
                var change = _filedata.FindFirstChangeType(ChangeType.Upload);
                var fileinfo = _usersession.SystemTools.UnicodePathTools.GetFileInfo(change.OldName);
                if ((_filedata.Size != fileinfo.Length) || ((_filedata.ModifiedDate.Kind == DateTimeKind.Local) && (_filedata.ModifiedDate != fileinfo.LastWriteTime)) ||
                    ((_filedata.ModifiedDate.Kind == DateTimeKind.Utc) && (_filedata.ModifiedDate != fileinfo.LastWriteTime.ToUniversalTime()))) {
                    _filedata.Hash = null;
                    _usersession.MetadataHandler.SaveFileData(_filedata);
                    LogEvent("File has changed, requeuing hash for {0}", _filedata.Id);
                    Transmit(new Gardalia.Synchronisation.SyncItem(new DirectUploadChangeObject(_usersession, _filedata.Id, _filedata.Path)));
                    return true;
                }
                _message = null;
                LogEvent("Exiting after resetting message");
                return true;
            } 
            // If not complete, the file is checked for changes first. If it is unchanged, the
            // message is cleared and the item marked hard-aborted, so the next pass rebuilds its
            // request.
            if (_retry || (!_uploadcomplete)) {
                ResetSendCount();
                _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
                if ((_filedata == null) || _filedata.Deleted) {
                    if (TransferFinished != null) {
                        TransferFinished(this, false, TransferFailedReason.FileDeleted);
                    }
                    LogEvent("Exiting because the file has been deleted");
                    return true;
                }
                var change = _filedata.FindFirstChangeType(ChangeType.Upload);
                var fileinfo = _usersession.SystemTools.UnicodePathTools.GetFileInfo(change.OldName);
                if ((_filedata.Size != fileinfo.Length) || ((_filedata.ModifiedDate.Kind == DateTimeKind.Local) && (_filedata.ModifiedDate != fileinfo.LastWriteTime))
                    || ((_filedata.ModifiedDate.Kind == DateTimeKind.Utc) && (_filedata.ModifiedDate != fileinfo.LastWriteTime.ToUniversalTime()))) {
                    _filedata.Hash = null;
                    _usersession.MetadataHandler.SaveFileData(_filedata);
                    LogEvent("File has changed, requeuing hash for {0}", _filedata.Id);
                    Transmit(new Gardalia.Synchronisation.SyncItem(new DirectUploadChangeObject(_usersession, _filedata.Id, _filedata.Path)));
                    return true;
                }
                _message = null;
                _retry = false;
                HardAborted = true;
                return true;
            }
            if (_uploadcomplete) {
                if (TransferFinished != null) {
                    TransferFinished(this, true, TransferFailedReason.None);
                }
                // The server's file record is fetched after success has been reported. A failed or
                // unexpected reply marks the item hard-aborted but does not undo the success
                // event.
                var detailscheck = GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(_filedata.Id, _filedata.Backup)));
                if (detailscheck == null) {
                    LogEvent("Unable to get file info from server, requeuing");
                    HardAborted = true;
                    return true;
                }
                if (detailscheck.Code != MessageCode.FileDetails) {
                    LogEvent("Unexpected return code {0}", detailscheck.Code);
                    HardAborted = true;
                    return true;
                }
                var file = new Gardalia.Objects.File(detailscheck.Data[0]);
                // A deleted date other than MinValue means the server deleted the file, so a
                // DownSyncFileDeleteObject is transmitted for it.
                if (file.DeletedDate != DateTime.MinValue) {
                    LogEvent("File was deleted on the server");
                    Transmit(new Gardalia.Synchronisation.SyncItem(new DownSyncFileDeleteObject(_usersession, new FileId(file.Id, file.Backup))), true);
                }
                _filedata = _usersession.MetadataHandler.LoadFileData(_uploaddetails.FileId);
                // A thumbnail is sent only if the server asked for one and the record has a
                // DataId. The local cache is cleared before the SetThumbnail request goes out, and
                // its ThumbnailSet reply ends the exchange.
                if ((_filedata != null) && (!_filedata.Deleted) && (_uploaddetails.NeedsThumbnail)) {
                    if (_filedata.DataId == 0) {
                        LogEvent("Exiting because DataId == 0");
                        return true;
                    }
                    var thumbnail = _usersession.MetadataHandler.GetThumbnail(_filedata);
                    if (thumbnail != null) {
                        var td = new ThumbnailData(_uploaddetails.DataId, thumbnail, null, null);
                        _message = new Message(MessageCode.SetThumbnail, td);
                        ClearCachedFile(_uploaddetails);
                        return false;
                    }
                }
                ClearCachedFile(_uploaddetails);
                _completed = true;
            }
            if (!_completed && (TransferFinished != null)) {
                TransferFinished(this, false, TransferFailedReason.Unknown);
            }
            LogEvent("Exiting from bottom of DataFinalized");
            return true;
        }
        /// <summary>
        /// Compares the server's final checksum with the finalised CRC of the whole transfer, or of
        /// the transfer without its last round. On a match it asks the server to finalise. That is
        /// FinalizeFileData normally, or FinalizePartialFileData with the partial details and block
        /// hashes when the server's optional flag asks for it.
        /// </summary>
        private bool UploadComplete(Message msg) {
            _uploaddetails = new UploadDetails(msg.Data[0]);
            var finishFile = false;
            if (msg.Data.Length > 1) {
                finishFile = new Gardalia.Objects.BoolWrapper(msg.Data[1]).Value;
            }
            // Both local values are widened from uint through ulong, so they compare as
            // non-negative numbers. If neither matches, signatures are generated instead.
            if ((_uploaddetails.Checksum != (long)(ulong)_checksum) && (_uploaddetails.Checksum != (long)(ulong)_oldchecksum)) {
                return HandleChecksumMismatch(_uploaddetails);
            }
            var filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
            if ((filedata != null) && (!filedata.Deleted)) {
                // The server's partial checksum becomes the stored running CRC for the next
                // resume.
                filedata.Checksum = (ulong)_uploaddetails.PartialChecksum;
                _usersession.MetadataHandler.SaveFileData(filedata);
            }
            if (filedata == null) {
                if (TransferFinished != null) {
                    TransferFinished(this, false, TransferFailedReason.FileDeleted);
                }
                LogEvent("Exiting because the filedata is null");
                return true;
            }
            if (!finishFile) {
                // _uploadcomplete tells the server whether all bytes were confirmed sent.
                var finalisefile = new DataFinalizer(_uploaddetails.DataId, _uploadcomplete, true, filedata.Id, filedata.Backup);
                _message = new Message(MessageCode.FinalizeFileData, finalisefile);
            } else {
                var finalisefile = new DataFinalizer(_uploaddetails.DataId, _uploadcomplete, true, filedata.Id, filedata.Backup);
                var transmittables = new List<ITransmittable>();
                transmittables.Add(finalisefile);
                transmittables.Add(_pud);
                transmittables.AddRange(_partialhashes);
                _message = new Message(MessageCode.FinalizePartialFileData, transmittables.ToArray());
            }
            return false;
        }
        /// <summary>
        /// Handles the reply to GetUploadDetails. After the same checks as the partial path, it
        /// sends the plain file at the change's OldName from the server's current size onward, then
        /// leaves UploadComplete as the next request. Its loop works as in PartialUploadDetails.
        /// </summary>
        private bool UploadDetails(Message msg) {
            _isPartial = false;
            if (TransferStarted != null) {
                TransferStarted(this);
            }
            _completed = false;
            var details = new UploadDetails(msg.Data[0]);
            _message = new Message(MessageCode.UploadComplete);
            _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
            // With no live record, the prepared UploadComplete request is sent without data.
            if ((_filedata == null) || _filedata.Deleted) {
                return false;
            }
            if (_filedata.DataId != details.DataId) {
                UpdateDataId(details.DataId);
                _filedata.Checksum = 0;
            }
            if (!StringsMatch(_filedata.Hash, details.Hash)) {
                if (TransferFinished != null) {
                    TransferFinished(this, false, TransferFailedReason.FileChanged);
                }
                // A new DirectUploadObject is queued for the changed file, and this one ends.
                QueueUpload(new DirectUploadObject(_usersession, _filedata));
                LogEvent("Exiting because hashes do not match");
                return true;
            }
            // An optional second item carries the server's file record; its RowVersion is copied
            // into the local record and saved.
            if (msg.Data.Length > 1) {
                var file = new Gardalia.Objects.File(msg.Data[1]);
                _filedata.RowVersion = (byte[])file.RowVersion.Clone();
                _usersession.MetadataHandler.SaveFileData(_filedata);
            }
            var change = _filedata.FindFirstChangeType(ChangeType.Upload);
            _path = change.OldName;
            _resetevent = new ManualResetEvent(false);
            try {
                DetailsRetrieved();
                var datasize = details.CurrentSize;
                var timestart = DateTime.Now;
                _currentposition = details.CurrentSize;
                _totalsize = details.Size;
                _size = details.Size;
                // The same resume rule as the partial path: the stored CRC is used only when both
                // it and the server's value are nonzero.
                _checksum = (uint)((_filedata.Checksum == 0 || details.PartialChecksum == 0) ? Crc32Calc.ChecksumStart() : _filedata.Checksum);
                if ((decimal)_checksum != details.PartialChecksum && details.PartialChecksum != 0) {
                    return HandleChecksumMismatch(details);
                }
                _connectioncount = _usersession.Config.UploadConnections;
                _connectioncount = (int)Math.Min(_connectioncount, Math.Ceiling((details.Size - details.CurrentSize) / (512d * 1024)));
                if (_connectioncount < 1) {
                    _connectioncount = 1;
                }
                var uploadmsg = new Message(MessageCode.UploadFileDataV2, details, new LongWrapper(_connectioncount), new BoolWrapper(false));
                var uploadpath = change.OldName;
                if (ProgressChanged != null) {
                    ProgressChanged(this);
                }
                _streams = SendAdditionalData(uploadmsg, ReadMode.Write);
                if ((_streams == null) || (_streams.Length == 0)) {
                    LogEvent("Returning because stream was null");
                    if (TransferFinished != null) {
                        TransferFinished(this, false, TransferFailedReason.Connection);
                    }
                    return true;
                }
                var events = new ManualResetEvent[_streams.Length];
                for (var i = 0; i < events.Length; i++) {
                    events[i] = new ManualResetEvent(true);
                }
                var states = new UploadStateInfo[_streams.Length];
                var reset = new List<WaitHandle>();
                var origbuffer = _synchronisationHandler.Bufferpool.GetNextFreeBuffer();
                var dataerror = false;
                _startpos = _currentposition;
                _starttime = DateTime.Now;
                var position = _currentposition;
                if (ProgressChanged != null) {
                    ProgressChanged(this);
                }
                _inprocess = true;
                // No callbacks are running yet, so a plain read of the position is enough here.
                var wrapper = new LongWrapper(_currentposition);
                _updatetimer = new Timer(UpdateCallback, wrapper, 500, 500);
                try {
                    using (var source = _usersession.MetadataHandler.OpenFile(uploadpath, false, false, false)) {
                        source.Seek(position, SeekOrigin.Begin);
                        // Rounds of up to 512 KiB per stream are read in full, sent in parallel,
                        // awaited, and only then added to the CRC.
                        while ((position < _totalsize) && (!Aborted)) {
                            var totalread = (int)(((_totalsize - position) < (_streams.Length * 524288L)) ? _totalsize - position : (_streams.Length * 524288L));
                            var read = source.Read(origbuffer.Buffer, 0, totalread);
                            while (read < totalread) {
                                var n = source.Read(origbuffer.Buffer, read, totalread - read);
                                if (n == 0) {
                                    throw new Exception("Unexpected end of stream");
                                }
                                read += n;
                            }
                            reset.Clear();
                            for (int j = 0; j < _streams.Length; j++) {
                                states[j] = null;
                                if (position == _totalsize) {
                                    break;
                                }
                                var size = (int)(((_totalsize - position) < 524288L) ? _totalsize - position : 524288L);
                                var offset = j * 524288;
                                states[j] = new UploadStateInfo(origbuffer, offset, size, _streams[j], events[j]);
                                events[j].Reset();
                                var amt = (states[j].Remaining < TCP_WINDOW_MAX) ? states[j].Remaining : TCP_WINDOW_MAX;
                                try {
                                    var result = states[j].Output.BeginWrite(states[j].Buffer.Buffer, states[j].Offset, amt, _sendCallback, states[j]);
                                    reset.Add(result.AsyncWaitHandle);
                                } catch {
                                    events[j].Set();
                                    break;
                                }
                                position += size;
                            }
                            var resetevents = reset.ToArray();
                            if (resetevents.Length > 0) {
                                var complete = WaitHandle.WaitAll(resetevents, 60000, false);
                                if (!complete) {
                                    break;
                                }
                            }
                            // Events of streams that got no slice are still set, so this wait
                            // returns once the active slices finish.
                            WaitHandle.WaitAll(events);
                            foreach (var state in states) {
                                if (state == null) {
                                    continue;
                                }
                                if (state.Remaining > 0) {
                                    dataerror = true;
                                    break;
                                }
                            }
                            if (dataerror) {
                                break;
                            }
                            _oldchecksum = _checksum;
                            _checksum = Crc32Calc.GetCrcValue(_checksum, 0, origbuffer.Buffer, (uint)totalread);
                            var isrunning = IsBackup ? (!_synchronisationHandler.BackupUploadsPaused.IsSet) : (!_synchronisationHandler.UploadPaused.IsSet);
                            if (isrunning) {
                                _updatetimer.Change(-1, -1);
                            }
                            
                            if (IsBackup) {
                                _synchronisationHandler.BackupUploadsPaused.WaitOne();
                            } else {
                                _synchronisationHandler.UploadPaused.WaitOne();
                            }
                            if (isrunning) {
                                _startpos = Interlocked.Read(ref _currentposition);
                                _starttime = DateTime.Now;
                                wrapper.Value = Interlocked.Read(ref _currentposition);
                                _updatetimer.Change(500, 500);
                                foreach (var stream in _streams) {
                                    stream.ResetCounters();
                                }
                            }
                        }
                    }
                    // As in the partial path, only a full confirmed byte count marks the upload
                    // complete.
                    _uploadcomplete = (_totalsize == _currentposition);
                    _updatetimer.Change(-1, -1);
                    UpdateCallback(wrapper);
                    if (ProgressChanged != null) {
                        ProgressChanged(this);
                    }
                    _filedata.Checksum = _checksum;
                    _usersession.MetadataHandler.SaveFileData(_filedata);
                    _checksum = Crc32Calc.GetFinalChecksum(_checksum);
                    _oldchecksum = Crc32Calc.GetFinalChecksum(_oldchecksum);
                    if (!Aborted) {
                        ResetAbortFlag();
                    }
                } finally {
                    origbuffer.Dispose();
                    foreach (var evt in events) {
                        evt.Close();
                    }
                    _updatetimer.Change(-1, -1);
                    _updatetimer.Dispose();
                    CloseDataPort();
                }
                _usersession.LogEvent(this, string.Format("Uploaded from {0} To {1} in {2} Seconds", datasize, _currentposition, (DateTime.Now - timestart).TotalSeconds));
                return false;
            } catch (Exception ex) {
                LogEvent(ex.ToString());
                return false;
            } finally {
                _resetevent.Set();
                _resetevent.Close();
                _resetevent = null;
                _inprocess = false;
            }
        }
        /// <summary>
        /// The server reports the file deleted. If the local record is gone as well, the item just
        /// finishes. Otherwise FileChanged is reported, a DownSyncFileDeleteObject is transmitted,
        /// and the item is requeued with a rebuilt message.
        /// </summary>
        private bool FileDeleted() {
            var filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
            if ((filedata == null) || filedata.Deleted) {
                if (TransferFinished != null) {
                    TransferFinished(this, false, TransferFailedReason.FileDeleted);
                }
                LogEvent("Local file has been deleted, exiting");
            } else {
                if (TransferFinished != null) {
                    TransferFinished(this, false, TransferFailedReason.FileChanged);
                }
                LogEvent("Queuing DownSyncDelete to resolve this");
                Transmit(new SyncItem(new DownSyncFileDeleteObject(_usersession, new FileId(_fileid, filedata.Backup))), true);
                _message = null;
                ReQueue();
            }
            return true;
        }
        /// <summary>
        /// Ends the exchange without raising TransferFinished.
        /// </summary>
        private bool DataChanged() {
            LogEvent("Data has changed on the server, skipping file");
            return true;
        }
        /// <summary>
        /// The server already holds this content, so no bytes are sent. The returned DataId and
        /// optional RowVersion are stored, the checksum is zeroed and the cache cleared. Success is
        /// reported even when the local record was missing or deleted.
        /// </summary>
        private bool DataExists(Message msg) {
            DetailsRetrieved();
            var details = new UploadDetails(msg.Data[0]);
            Gardalia.Objects.File file = msg.Data.Length > 1 ? new Gardalia.Objects.File(msg.Data[1]) : null;
            _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
            if ((_filedata != null) && (!_filedata.Deleted)) {
                _filedata.DataId = details.DataId;
                if (file != null) {
                    _filedata.RowVersion = (byte[])file.RowVersion.Clone();
                }
                _filedata.Checksum = 0;
                _usersession.MetadataHandler.SaveFileData(_filedata);
                _usersession.MetadataHandler.ShowFileAsChanged(_filedata);
                _completed = true;
                ClearCachedFile(details);
            }
            if (ProgressChanged != null) {
                ProgressChanged(this);
            }
            if (TransferFinished != null) {
                TransferFinished(this, true, TransferFailedReason.None);
            }
            ResetAbortFlag();
            LogEvent("Exiting because data exists");
            return true;
        }
        /// <summary>
        /// Unless aborted, asks the server to close its stream and zeroes the stored checksum so
        /// the next CRC starts afresh. The message is cleared so the next pass asks for upload
        /// details again.
        /// </summary>
        private bool Retry() {
            if (Aborted) {
                if (TransferFinished != null) {
                    TransferFinished(this, false, AbortReason);
                }
                LogEvent("Exiting retry because state is aborted");
                return true;
            }
            GetAdditionalData(new Message(MessageCode.CloseStream));
            _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
            if ((_filedata == null) || _filedata.Deleted) {
                if (TransferFinished != null) {
                    TransferFinished(this, false, TransferFailedReason.FileDeleted);
                }
                LogEvent("Exiting because _filedata is null or the file is deleted");
                return true;
            }
            _filedata.Checksum = 0;
            _usersession.MetadataHandler.SaveFileData(_filedata);
            _uploadcomplete = false;
            HardAborted = true;
            _message = null;
            return true;
        }
        /// <summary>
        /// Writes the new DataId and a zero checksum to a freshly loaded record. The caller zeroes
        /// its own copy's checksum separately.
        /// </summary>
        private void UpdateDataId(long dataid) {
            var filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
            if (filedata != null) {
                filedata.DataId = dataid;
                filedata.Checksum = 0;
                _usersession.MetadataHandler.SaveFileData(filedata);
            }
        }
        /// <summary>
        /// Moves or copies the uploaded source into place, or deletes it, depending on the download
        /// preference and the flag kept in the change's OldParentId. It then removes the Upload
        /// changes from the record. bool.Parse accepts only true or false text and throws on
        /// anything else.
        /// </summary>
        private void ClearCachedFile(UploadDetails details) {
            var change = _filedata.FindFirstChangeType(ChangeType.Upload);
            if (change == null) {
                return;
            }
            var deleteafter = bool.Parse(change.OldParentId);
            // With a Download preference, a local data copy is kept at FullDataPath, and any old
            // copy there is removed first.
            if (_filedata.DownloadPref == DownloadPreference.Download) {
                if (deleteafter) {
                    if (System.IO.File.Exists(_filedata.FullDataPath)) {
                        System.IO.File.Delete(_filedata.FullDataPath);
                    }
                    try {
                        _usersession.SystemTools.UnicodePathTools.MoveFile(change.OldName, _filedata.FullDataPath);
                    } catch (Exception x) {
                        LogEvent(x.ToString());
                        // If the move fails, an empty file is left at FullDataPath and the item is
                        // requeued.
                        System.IO.File.Create(_filedata.FullDataPath).Close();
                        ReQueue();
                    }
                } else {
                    if (System.IO.File.Exists(_filedata.FullDataPath)) {
                        System.IO.File.Delete(_filedata.FullDataPath);
                    }
                    try {
                        _usersession.SystemTools.UnicodePathTools.CopyFile(change.OldName, _filedata.FullDataPath, false);
                        // The record's Online flag before the copy decides how the file is shown
                        // afterwards: live if it was online, changed otherwise.
                        var showaslive = _filedata.Online;
                        _filedata.Hash = details.Hash;
                        _filedata.Downloading = false;
                        _filedata.Online = false;
                        _filedata.DataId = details.DataId;
                        _usersession.MetadataHandler.SaveFileDataReal(_filedata);
                        if (showaslive) {
                            _usersession.MetadataHandler.ShowFileAsLive(_filedata);
                        } else {
                            _usersession.MetadataHandler.ShowFileAsChanged(_filedata);
                        }
                    } catch (Exception x) {
                        LogEvent(x.ToString());
                        System.IO.File.Create(_filedata.FullDataPath).Close();
                        ReQueue();
                    }
                }
            } else {
                if (deleteafter) {
                    try {
                        _usersession.SystemTools.UnicodePathTools.DeleteFile(change.OldName);
                    } catch (Exception x) {
                        LogEvent(x.ToString());
                    }
                }
            }
            // Once the Upload changes are removed, the Message getter returns null for this file,
            // because it builds a request only while such a change remains.
            var filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
            if ((filedata != null) && (!filedata.Deleted)) {
                filedata.Checksum = 0;
                filedata.RemoveAllChangeTypes(ChangeType.Upload);
                _usersession.MetadataHandler.SaveFileData(filedata);
            }
        }
        /// <summary>
        /// True only after a PartialUploadDetails reply, with a rule set and no forced full upload.
        /// </summary>
        public bool IsPartialTransfer {
            get {
                return _isPartial && _rule != null && !_forceFullUpload;
            }
        }
        public bool InProcess {
            get {
                return _inprocess;
            }
        }
        /// <summary>
        /// Position over total, truncated and clamped to 0 to 100: 750,000 of 1,000,000 gives 75.
        /// _completed forces 100.
        /// </summary>
        public int PercentComplete {
            get {
                int result;
                if (_completed) {
                    result = 100;
                } else {
                    var n = (int)((((double)_currentposition) / _totalsize) * 100);
                    if (n < 0) {
                        result = 0;
                        return result;
                    } else {
                        result = n > 100 ? 100 : n;
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Averages the samples that have been written, skipping slots still at -1. It reports 0
        /// before the first sample, and while the gate event is not set, which is the state in
        /// which the loop blocks.
        /// </summary>
        public long CurrentBps {
            get {
                long result = 0;
                if (rollingBps.Length == 0) {
                    result = 0;
                } else {
                    var paused = IsBackup ? !_synchronisationHandler.BackupUploadsPaused.IsSet : !_synchronisationHandler.UploadPaused.IsSet;
                    if (paused) {
                        result = 0;
                    } else {
                        long total = 0;
                        short num = 0;
                        for (short i = 0; i < ROLLINGBPSSIZE; i++) {
                            if (rollingBps[i] >= 0) {
                                total += rollingBps[i];
                                num++;
                            }
                        }
                        var retval = num == 0 ? 0 : total / num;
                        result = retval < 0 ? 0 : retval;
                    }
                }
                return result;
            }
        }
        public long TotalSize {
            get {
                return _totalsize;
            }
        }
        public long CurrentPosition {
            get {
                return _currentposition;
            }
        }
        public long Size {
            get {
                return _size;
            }
        }
        /// <summary>
        /// Either flag stops the sending loop between rounds. Only HardAborted also stops
        /// SendCallback from chaining further writes.
        /// </summary>
        public bool Aborted {
            get {
                return (HardAborted || SoftAborted);
            }
        }
        public bool HardAborted {
            get;
            private set;
        }
        public bool SoftAborted {
            get;
            private set;
        }
        public string Path {
            get {
                return _path;
            }
        }
        /// <summary>
        /// Waits for the sending loop to stop.
        /// </summary>
        public void HardAbort(bool fromFilesystem) {
            HardAbort(true, fromFilesystem);
        }
        /// <summary>
        /// Sets the hard-abort flag. When wait is true and a sending loop is running, it blocks
        /// until that loop leaves. A second call returns at once.
        /// </summary>
        public void HardAbort(bool wait, bool fromFilesystem) {
            if (HardAborted) {
                return;
            }
            if (fromFilesystem) {
                AbortReason = TransferFailedReason.AbortFilesystem;
            } else {
                AbortReason = TransferFailedReason.AbortOther;
            }
            LogEvent("Aborting and waiting");
            HardAborted = true;
            ResetSendCount();
            if (wait) {
                try {
                    // Copied into a local because the loop's finally sets the field to null.
                    var resetevent = _resetevent;
                    if (resetevent != null) {
                        var paused = false;
                        // If the gate event is not set, the loop may be blocked in WaitOne.
                        // Setting the gate lets the loop run on, see the abort and exit. The gate
                        // is reset after the wait to restore its earlier state.
                        if (IsBackup ? !_synchronisationHandler.BackupUploadsPaused.IsSet : !_synchronisationHandler.UploadPaused.IsSet) {
                            paused = true;
                            if (IsBackup) {
                                _synchronisationHandler.BackupUploadsPaused.Set();
                            } else {
                                _synchronisationHandler.UploadPaused.Set();
                            }
                            Thread.Sleep(0);
                        }
                        try {
                            resetevent.WaitOne();
                        } catch (ObjectDisposedException) {
                            // The upload loop has already left and closed the event.
                        }
                        if (paused) {
                            if (IsBackup) {
                                _synchronisationHandler.BackupUploadsPaused.Reset();
                            } else {
                                _synchronisationHandler.UploadPaused.Reset();
                            }
                        }
                    }
                } catch (ObjectDisposedException) {
                }
            }
        }
        /// <summary>
        /// Only sets the flag and the reason. The loop notices it between rounds, but the chained
        /// writes of the current round continue.
        /// </summary>
        public void SoftAbort(bool isPriority) {
            SoftAborted = true;
            AbortReason = isPriority ? TransferFailedReason.AbortPriority : TransferFailedReason.AbortCacheCleanup;
        }
        public void ResetAbortFlag() {
            HardAborted = false;
            SoftAborted = false;
        }
        public void Fail(TransferFailedReason reason) {
            if (TransferFinished != null) {
                TransferFinished(this, false, reason);
            }
        }
        /// <summary>
        /// Splits the limit evenly, rounded down: 1,000,000 B/s over 3 streams gives 333,333 each.
        /// Before streams exist, the call does nothing.
        /// </summary>
        public void UpdateStream(long maxbps) {
            if (_streams != null) {
                var bps = (long)Math.Floor(maxbps / (double)_streams.Length);
                foreach (var stream in _streams) {
                    stream.SetMaxBPS(bps);
                }
            }
        }
        public event ProgressChangedDelegate ProgressChanged;
        public event TransferFinishedDelegate TransferFinished;
        public event TransferStartedDelegate TransferStarted;
        /// <summary>
        /// Stores the result and signals the wait object created in the constructor.
        /// </summary>
        public void Complete(bool success) {
            _success = success;
            _waitEvent.Set();
        }
        public bool Success {
            get {
                return _success;
            }
        }
        /// <summary>
        /// State for one stream's slice in one round. Offset and Remaining move forward as
        /// SendCallback confirms writes, and a Remaining above 0 after the waits marks a data
        /// error.
        /// </summary>
        private class UploadStateInfo {
            public ThrottledStreamWrapper Output;
            public MemBuffer Buffer;
            public int Offset;
            public int Remaining;
            public ManualResetEvent Evt;
            public UploadStateInfo(MemBuffer buffer, int offset, int size, ThrottledStreamWrapper output, ManualResetEvent evt) {
                Output = output;
                Buffer = buffer;
                Offset = offset;
                Remaining = size;
                Evt = evt;
            }
        }
        public override string LogName {
            get {
                return LOGNAME;
            }
        }
        /// <summary>
        /// Runs on the timer every 500 ms, and once more at the end of a loop. It does nothing if
        /// the position has not moved since the last call. Otherwise it takes a speed sample on the
        /// first call and then whenever more than 10 seconds have passed, e.g. 5,250,000 bytes over
        /// 10.5 s stores 500,000 B/s. It then raises ProgressChanged.
        /// </summary>
        private void UpdateCallback(object state) {
            try {
                var currentpos = (LongWrapper)state;
                if (currentpos.Value == _currentposition) {
                    return;
                }
                if ((rollingBps.Length == 0) || ((DateTime.Now - _starttime).TotalSeconds > UPDATESPEEDWINDOW)) {
                    if (rollingBps.Length == 0) {
                        rollingBps = new long[ROLLINGBPSSIZE];
                        for (short i = 0; i < ROLLINGBPSSIZE; i++) {
                            rollingBps[i] = -1;
                        }
                    }
                    // Samples wrap around the 30 slots, overwriting the oldest.
                    if (_speedPos >= ROLLINGBPSSIZE) {
                        _speedPos = 0;
                    }
                    rollingBps[_speedPos++] = (long)((_currentposition - _startpos) / (DateTime.Now - _starttime).TotalSeconds);
                    _starttime = DateTime.Now;
                    _startpos = _currentposition;
                }
                if (ProgressChanged != null) {
                    ProgressChanged(this);
                }
                currentpos.Value = _currentposition;
            } catch (Exception ex) {
                LogEvent(ex.ToString());
            }
        }
        /// <summary>
        /// Completes one write of a slice, adds its bytes to the shared position, and starts the
        /// next piece until nothing remains or a hard abort is seen. The slice's event is set when
        /// the slice ends, fails or is hard-aborted; the loop's second WaitAll waits on these
        /// events.
        /// </summary>
        private void SendCallback(IAsyncResult asyn) {
            var state = asyn.AsyncState as UploadStateInfo;
            try {
                var result = state.Output.EndWrite(asyn);
                // A write of zero bytes is treated as an abort. The catch below then sets the
                // event with bytes still remaining, which the loop reports as a data error.
                if (result == 0) {
                    throw new TransmissionAbortedException();
                }
                // The send callbacks from all streams add to this running total with
                // Interlocked.
                Interlocked.Add(ref _currentposition, result);
                state.Offset += result;
                state.Remaining -= result;
                if ((state.Remaining > 0) && (!HardAborted)) {
                    var amt = (state.Remaining < TCP_WINDOW_MAX) ? state.Remaining : TCP_WINDOW_MAX;
                    var writeresult = state.Output.BeginWrite(state.Buffer.Buffer, state.Offset, amt, _sendCallback, state);
                    // The next piece is started from inside this callback and waited on here for
                    // up to 60 seconds. On timeout the stream is closed.
                    if (!writeresult.AsyncWaitHandle.WaitOne(60000, false)) {
                        state.Output.Close();
                    }
                } else {
                    state.Evt.Set();
                }
            } catch (Exception e) {
                LogEvent(e.ToString());
                try {
                    if ((state != null) && (state.Evt != null)) {
                        state.Evt.Set();
                    }
                } catch (ObjectDisposedException) {
                }
            } finally {
                try {
                    // After a hard abort the event is set even if bytes remain, so the loop never
                    // waits on a stopped chain.
                    if ((HardAborted) && (state != null) && (state.Evt != null)) {
                        state.Evt.Set();
                    }
                } catch (ObjectDisposedException) {
                }
            }
        }
    }
}
