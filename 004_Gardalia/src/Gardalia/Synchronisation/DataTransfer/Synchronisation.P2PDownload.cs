/*
 * Downloads one file's data from a peer over a socket into a temporary download path, resuming
 * from saved partial state when there is any, then verifies the result and moves it to the live
 * area. Send runs the whole flow: it reloads metadata and decides whether to skip, finish at once
 * or resume, then requests a stream. It then loops reading an 8-byte header and a chunk whose
 * bytes arrive through chained BeginReceive calls in DataReceived, which signals
 * ConnectionInfo.Event. Verified chunks build up in a pooled buffer and are flushed to the file
 * and the SHA-256 when room runs low, at the end or on abort. Send's finally stores the resume
 * point and requeues an incomplete file, and sets _waitEvent, on which HardAbort can block.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Crypto;
using Gardalia.Exceptions;
using Gardalia.Communications.BufferPool;
using Gardalia.Communications;
using Gardalia.Storage;

namespace Gardalia.Synchronisation.DataTransfer
{
    /// <summary>
    /// Represents a transfer from a P2P node
    /// </summary>
    public class P2PDownload : SyncObject, IDirectTransferObject
    {
        #region Constructor
        /// <summary>
        /// When current is true, Send neither reads nor saves partial resume details and skips the
        /// final CRC and hash checks; an incomplete transfer is handed to RetryDownload instead.
        /// </summary>
        public P2PDownload(IUserSession session, PeerInfo peer, DownloadDetails details, GardaliaFileData fileData, bool current)
            : this(session, peer, details, fileData)
        {
            _current = current;
        }

        public P2PDownload(IUserSession session, PeerInfo peer, DownloadDetails details, GardaliaFileData fileData)
            : base(session, fileData.Id)
        {
            _peer = peer;
            _details = details;
            _fileData = fileData;
            _fileid = fileData.Id;
            // The same delegate is passed to every BeginReceive, including the follow-up receives
            // issued from inside DataReceived.
            _callback = DataReceived;

        }
        #endregion

        #region Private Class
        /// <summary>
        /// Per-connection state shared by the receive loop in Send and the DataReceived callback.
        /// Offset is the write position in the pooled buffer and grows across chunks until a flush
        /// resets it. Remaining counts bytes of the current chunk still expected. Event is
        /// signalled when the chunk completes or receiving fails.
        /// </summary>
        private class ConnectionInfo
        {
            public ConnectionInfo(MemBuffer buff, Socket sock)
            {
                Buffer = buff;
                Socket = sock;
                Event = new ManualResetEvent(false);
            }

            public MemBuffer Buffer {get;set;}
            public Socket Socket {get;set;}
            public int ChunkSize { get; set; }
            public int Offset { get; set; }
            public ManualResetEvent Event { get; set; }
            public uint Checksum { get; set; }
            public int Remaining { get; set; }
        }
        #endregion

        #region InstanceVariables
        /// <summary>
        /// True from just before the socket null check until Send's finally block; reported through
        /// InProcess.
        /// </summary>
        private bool _inprogress = false; 
        private bool _current = false;
        /// <summary>
        /// Running SHA-256 over the bytes written to the file; its context is saved with the resume
        /// point and restored from it.
        /// </summary>
        private HashCalculator _sha256 = new HashCalculator();
        // This is the current tcp windows size for win 7, - byte[] with overhead
        private const int TCP_WINDOW_MAX = 65535;

        private const string LOGNAME = "P2PDownload";

        private PeerInfo _peer;
        private GardaliaFileData _fileData;
        private DownloadDetails _details;
        private string _fileid;
        /// <summary>
        /// _position counts bytes received and CRC-checked, including bytes still in the buffer;
        /// _startposition is its value when the stream opened, used by CurrentBps.
        /// </summary>
        private long _position, _startposition;
        private DateTime _starttime;
        private long _totalsize;
        /// <summary>
        /// Set in Send's finally once the socket is closed and the buffer disposed; HardAbort waits
        /// on it.
        /// </summary>
        private IWaitObject _waitEvent;
        private AsyncCallback _callback;

        #endregion

        #region Properties

        /// <summary>
        /// Reported when Send finds the object already aborted before connecting; HardAbort and
        /// SoftAbort overwrite it.
        /// </summary>
        private TransferFailedReason AbortReason = TransferFailedReason.AbortOther;

        public bool IsPartialTransfer
        {
            get
            {
                return false;
            }
        }

        public string PeerName { get { return _peer.Label; } }

        #endregion

        #region Methods
        public bool Send()
        {
            try
            {
                // Metadata is reloaded by id rather than trusting the copy given to the
                // constructor, so a deletion or preference change made since queueing is seen.
                _fileData = _usersession.MetadataHandler.LoadFileData(_fileid);

                if (_fileData == null || _fileData.Deleted)
                {
                    if (TransferFinished != null)
                        TransferFinished(this, false, TransferFailedReason.FileDeleted);
                    // Send returns true for every handled outcome, skips and failures included; it
                    // returns false only when the final metadata reload finds the file gone or an
                    // exception escapes.
                    return true;
                }

                if (_fileData.DownloadPref == DownloadPreference.KeepOnline || !_synchronisationHandler.ShouldDownloadFile(_fileData, _details.Size))
                {
                    if (TransferFinished != null)
                        TransferFinished(this, false, TransferFailedReason.Skipped);
                    return true;
                }

                // already done?
                if ((_fileData.DataId == _details.DataId) && (_fileData.Hash == _details.Hash) && (_usersession.MetadataHandler.GetFileSize(_fileData, true) == _details.Size))
                {
                    // Matching data id and hash, plus a size from GetFileSize(..., true) equal to
                    // the expected size, mean the content is already present, so the file is
                    // marked finished without contacting the peer.
                    LogEvent("File already downloaded, skipping");
                    // Captured before Online is cleared, because it decides between ShowFileAsLive
                    // and ShowFileAsChanged.
                    bool onlineTest = _fileData.Online;

                    // ok, just move the file to live
                    _fileData.Downloading = false;
                    _fileData.Online = false;
                    _usersession.MetadataHandler.SaveFileDataReal(_fileData);

                    if (onlineTest)
                    {
                        _usersession.MetadataHandler.ShowFileAsLive(_fileData);
                    }
                    else
                    {
                        _usersession.MetadataHandler.ShowFileAsChanged(_fileData);
                    }

                    if (TransferFinished != null)
                        TransferFinished(this, true, TransferFailedReason.None);
                    return true;
                }

                // if we have pending changes then we cannot just catch up, so skip and we will come around again
                if (_fileData.ChangeLogContains(ChangeType.Contents))
                {
                    if (TransferFinished != null)
                        TransferFinished(this, false, TransferFailedReason.FileChanged);
                    return true;
                }

                // get the path we will use to transfer
                string filepath = _usersession.DownloadHandler.GetTempDownloadPath(_fileData, _details.DataId);
                // An empty temporary path is reported as FileDeleted.
                if (string.IsNullOrEmpty(filepath))
                {
                    LogEvent("Exiting because GetFullPath was empty or null");
                    if (TransferFinished != null)
                        TransferFinished(this, false, TransferFailedReason.FileDeleted);
                    return true;
                }

                // default values
                uint checksum = 0;
                // For a current transfer these defaults stand: the running CRC stays 0 and hashing
                // starts fresh.
                _details.CurrentSize = 0;
                _sha256.StartSHA256();
                bool encrypt = false;

                if (!_current)
                {
                    // file has not been interrupted so we must CRC the file and query the 
                    ulong ck;
                    long cs;
                    byte[] ctx;
                    // Returns the saved running CRC, byte count, SHA-256 context and encryption
                    // flag for this data id.
                    _usersession.DownloadHandler.GetPartialDetails(_fileData, _details.DataId, out ck, out cs, out ctx, out encrypt);

                    // A resume point is used only when the CRC, the context and the size are all
                    // non-empty; otherwise the temp file is cleared and the download starts from
                    // byte 0.
                    if (ck != 0UL && ctx.Length != 0 && cs != 0L)
                    {
                        // we have a resume point, so use it
                        _details.CurrentSize = cs;
                        _details.Checksum = ck;
                        _sha256.SetContext(ctx);
                    }
                    else
                    {
                        // no resume point, just reset
                        _details.CurrentSize = 0;
                        _details.Checksum = 0;
                        _sha256.StartSHA256();
                        _usersession.DownloadHandler.ClearFile(_fileData, _details.DataId);
                    }
                    // The running CRC is seeded from the saved value when resuming, else from
                    // ChecksumStart.
                    checksum = (_details.Checksum == 0) ? Crc32Calc.ChecksumStart() : (uint)_details.Checksum;
                }
                else
                {
                    _sha256.StartSHA256();
                }

                if (_details.CurrentSize == 0)
                {
                    // A new file takes the encryption setting from the config; a resumed one keeps
                    // the stored flag, so the remaining bytes are written in the same mode as the
                    // existing ones.
                    encrypt = _usersession.Config.EncryptNewFiles;
                }

                // CRC as of the last flush. It is persisted together with oldPosition, so a resume
                // point matches what is actually in the file rather than what was only buffered.
                uint startChecksum = checksum;

                // Are we aborting?
                if (Aborted)
                {
                    // file was aborted, so cleanup
                    if (TransferFinished != null)
                        TransferFinished(this, false, AbortReason);

                    // requeue as if it was400K delayed
                    QueueTransfer(new FileDownloadObject(_usersession, _fileData));
                    // Aborted before connecting: the failure is reported and a fresh
                    // FileDownloadObject is queued.
                    return true;
                }

                // Bytes actually committed to the file; this, not _position, decides completion.
                long oldPosition = _details.CurrentSize;

                // request p2p
                LogEvent("Requesting P2P data from {0} for {1}", _peer.IPAddress.ToString(), _details.FileId);
                using (Socket sock = _synchronisationHandler.RequestP2PDataStream(MessageCode.DownloadData, _peer, _details))
                {
                    // Statistics are initialised before the first ProgressChanged so that
                    // CurrentBps and PercentComplete have values.
                    _totalsize = _details.Size;
                    _position = _details.CurrentSize;
                    _starttime = DateTime.Now;
                    _startposition = _position;

                    if (this.ProgressChanged != null)
                        ProgressChanged(this);

                    _inprogress = true;

                    // No stream from the peer: the failure is reported as Connection and the file
                    // is requeued.
                    if (sock == null)
                    {
                        _inprogress = false;
                        if (this.TransferFinished != null)
                            TransferFinished(this, false, TransferFailedReason.Connection);
                        QueueTransfer(new FileDownloadObject(_usersession, _fileData));
                        return true;
                    }

                    // create manual reset event
                    _waitEvent = _usersession.Factory.GetWaitObject(false);

                    // Pooled buffer in which chunks build up from offset 0 until a flush.
                    MemBuffer buffer = _synchronisationHandler.P2Ppool.GetNextFreeBuffer();
                    ConnectionInfo ci = new ConnectionInfo(buffer, sock);

                    // Each chunk header is 8 bytes: bytes 0-3 hold the Int32 chunk length and
                    // bytes 4-7 the UInt32 CRC of that chunk, read with BitConverter in host byte
                    // order.
                    byte[] lenBuff = new byte[8];
                    DateTime statsTime = DateTime.Now;
                    try
                    {
                        using (Stream str = _usersession.MetadataHandler.OpenFile(filepath, true, true, encrypt))
                        {
                            // Continue writing at the resume position.
                            str.Seek(_position, SeekOrigin.Begin);

                            // recieve loop here:
                            while(_position < _totalsize && !Aborted)
                            {
                                // Reads until 8 header bytes arrive or the peer closes; a short
                                // header throws, and the catch below lets the finally block save
                                // the partial state.
                                int temp = ci.Socket.Receive(lenBuff, 0, 8, SocketFlags.None), sum = temp;
                                while(sum < 8)
                                {
                                    temp = ci.Socket.Receive(lenBuff, sum, 8-sum, SocketFlags.None);
                                    if(temp == 0) break;
                                    sum += temp;
                                }
                                if(sum != 8) throw new TransmissionAbortedException();

                                ci.ChunkSize = BitConverter.ToInt32(lenBuff, 0);
                                // The chunk must be positive and fit in the buffer space after
                                // Offset.
                                if (ci.ChunkSize <= 0 || ci.ChunkSize > ci.Buffer.Buffer.Length - ci.Offset)
                                    throw new TransmissionAbortedException();
                                ci.Remaining = ci.ChunkSize;
                                ci.Checksum = BitConverter.ToUInt32(lenBuff, 4);
                                ci.Event.Reset();
                                // Starts the first slice; DataReceived keeps receiving until the
                                // whole chunk is in. If the first slice does not finish within 60
                                // seconds the socket is closed, which makes the callback fail and
                                // set Event, so the wait below returns.
                                IAsyncResult result = ci.Socket.BeginReceive(ci.Buffer.Buffer, ci.Offset, (ci.Remaining < TCP_WINDOW_MAX) ? ci.Remaining : TCP_WINDOW_MAX, SocketFlags.None, _callback, ci);
                                if (!result.AsyncWaitHandle.WaitOne(60000, false))
                                {
                                    // then time out!
                                    ci.Socket.Close();
                                }
                                // wait here for each packet
                                ci.Event.WaitOne();

                                // A hard abort leaves the loop without checking the chunk;
                                // Remaining above zero otherwise means the callback stopped early.
                                if (HardAborted) break;
                                if (ci.Remaining > 0)
                                {
                                    throw new Exception("Unknown socket exception");
                                }

                                // do the checksum checking
                                if (Crc32Calc.GetCrcValue(Crc32Calc.ChecksumStart(), (uint)(ci.Offset - ci.ChunkSize), ci.Buffer.Buffer, (uint)ci.ChunkSize) != ci.Checksum)
                                {
                                    // corrupted data! see if we can reconnect or something and finish the file
                                    break;
                                }

                                // last validity chceck on this chunk
                                checksum = Crc32Calc.GetCrcValue(checksum, (uint)(ci.Offset - ci.ChunkSize), ci.Buffer.Buffer, (uint)ci.ChunkSize);

                                // DataReceived advanced Offset by ChunkSize, so Offset - ChunkSize
                                // is the chunk's start. Each chunk is checked against its own
                                // header CRC, and a mismatch breaks out before this line; it is
                                // then folded into the running CRC, and only then counted in
                                // _position.
                                _position += ci.ChunkSize;


                                // Flushes when less than 524288 bytes of room remain, at the end
                                // of the file or on abort. If the buffer were 1048576 bytes, an
                                // Offset of 600000 would trigger a flush, since 600000 + 524288 >
                                // 1048576.
                                if ((ci.Offset + 524288 > ci.Buffer.Buffer.Length) || _position == _totalsize || Aborted)
                                {

                                    // The SHA-256 is fed exactly the bytes written, so the saved
                                    // context always matches the file contents.
                                    str.Write(ci.Buffer.Buffer, 0, ci.Offset);
                                    _sha256.UpdateSHA256(ci.Buffer.Buffer, 0, ci.Offset);

                                    oldPosition += ci.Offset;
                                    ci.Offset = 0;
                                    startChecksum = checksum;
                                }

                                // Progress is raised at most once every 500 ms.
                                if (ProgressChanged != null)
                                {
                                    if ((DateTime.Now - statsTime).TotalMilliseconds > 500)
                                    {
                                        ProgressChanged(this);
                                        statsTime = DateTime.Now;
                                    }
                                }
                                // Blocks while P2P transfers are paused; HardAbort sets this event
                                // briefly so that a paused loop can finish.
                                _synchronisationHandler.P2PTransfersPaused.WaitOne();
                            }
                            str.Close();
                        }
                    }
                    catch(Exception ex)
                    {
                        // Errors in the receive loop are only logged; the outcome is decided
                        // afterwards from oldPosition.
                        LogEvent(ex.ToString());
                    }
                    finally
                    {
                        // The socket is closed first, and _waitEvent is then set so HardAbort
                        // callers are released before the buffer is returned.
                        sock.Close();
                        // set up the manual wait handle
                        _waitEvent.Set();

                        // dispose of the membuffer
                        buffer.Dispose();

                        ci.Socket = null;
                        ci.Buffer = null;
                        ci.Event.Close();
                        ci.Event = null;

                        //make sure we have the track the current position
                        if (!_current && _fileData != null && !_fileData.Deleted && _fileData.Downloading && _fileData.DownloadPref != DownloadPreference.KeepOnline)
                        {
                            // store the file partial results
                            byte[] ctx = _sha256.GetContext();
                            // Only non-current downloads that are still marked Downloading, not
                            // deleted and not KeepOnline store a resume point: the CRC and byte
                            // count as of the last flush, with the matching SHA context.
                            _usersession.DownloadHandler.SetPartialDetails(_fileData, _details.DataId, startChecksum, oldPosition, ctx, encrypt);
                        }

                        // if we have a problem with the file, requeue but be carefull!
                        if (oldPosition != _totalsize)
                        {
                            // Any shortfall in committed bytes, aborts included, requeues the file
                            // and reports Unknown.
                            QueueTransfer(new FileDownloadObject(_usersession, _fileData));

                            if (TransferFinished != null)
                                TransferFinished(this, false, TransferFailedReason.Unknown);
                        }
                        _inprogress = false;
                    }
                }
                LogEvent("Downloaded to {0} of {1}. Aborted {2}", _position, _totalsize, Aborted);

                // Completion is judged on bytes written, not on bytes received.
                if (oldPosition == _totalsize)
                {
                    //did the checksumes match?
                    if (!_current)
                    {                        
                        string hash = _sha256.FinishSHA256();

                        // The CRC is checked only when the peer supplied a final checksum, and it
                        // is accepted if it equals either the raw value or its GetFinalChecksum
                        // form.
                        if (_details.FinalChecksum != 0 && checksum != _details.FinalChecksum && (checksum != Crc32Calc.GetFinalChecksum((uint)_details.FinalChecksum)))
                        {
                            LogEvent("Checksum does not match");
                            // On mismatch the data is retried through the download handler and
                            // this object is requeued.
                            _usersession.DownloadHandler.RetryDownload(_fileData, _details.DataId);
                            ReQueue();
                            return true;
                        }
                        // The hashes are compared case-insensitively and only when their lengths
                        // match; a mismatch forces a retry only if the expected hash is all hex
                        // digits.
                        if(hash.Length == _details.Hash.Length && !hash.Equals(_details.Hash, StringComparison.OrdinalIgnoreCase))
                        {
                            if (HashIsLegal(_details.Hash))
                            {
                                LogEvent("Hash does not match");                            
                                // hashes do not match, so retry the file
                                _usersession.DownloadHandler.RetryDownload(_fileData, _details.DataId);
                                ReQueue();
                                return true;
                            }                            
                        }
                    }

                    // ok all done
                    GardaliaFileData fd = _usersession.MetadataHandler.LoadFileData(_fileid);

                    // Metadata is reloaded again because the file may have been deleted during the
                    // transfer; in that case Send returns false without moving the data.
                    if (fd == null || fd.Deleted)
                    {
                        LogEvent("Filedata is {0}", (fd == null) ? "null": "deleted");
                        return false;
                    }

                    // Read before Online is cleared, to pick the view update after the move.
                    bool temponline = fd.Online;

                    // move to live folder
                    fd.Hash = _details.Hash;
                    // The metadata now records the downloaded data id, hash and size.
                    fd.Downloading = false;
                    fd.Online = false;
                    fd.DataId = _details.DataId;
                    fd.Size = _totalsize;

                    // move file to the live area
                    _usersession.DownloadHandler.MoveFileToLive(fd, fd.DataId, encrypt);

                    // save final settings
                    _usersession.MetadataHandler.SaveFileDataReal(fd);

                    if (temponline)
                    {
                        _usersession.MetadataHandler.ShowFileAsLive(fd);
                    }
                    else
                    {
                        _usersession.MetadataHandler.ShowFileAsChanged(fd);
                    }

                    if (TransferFinished != null)
                        TransferFinished(this, true, TransferFailedReason.None);
                }
                else if (_current)
                {
                    // requeue as a retry current file based direct transfer
                    GardaliaFileData fd = _usersession.MetadataHandler.LoadFileData(_fileid);

                    if (fd == null || fd.Deleted)
                    {
                        LogEvent("Filedata is {0}", (fd == null) ? "null" : "deleted");
                        return false;
                    }

                    // A current transfer that fell short is retried with its existing data id
                    // instead of storing a resume point.
                    _usersession.DownloadHandler.RetryDownload(fd, fd.DataId);
                }
                return true;
            }
            catch(Exception ex)
            {
                // Any escaping exception reports Unknown and makes Send return false; the outer
                // finally still closes _waitEvent.
                if (TransferFinished != null)
                    TransferFinished(this, false, TransferFailedReason.Unknown);
                _usersession.LogEvent(this, ex.ToString());
                return false;
            }
            finally
            {
                // free up the wait object var then
                if (_waitEvent != null)
                    _waitEvent.Close();
            }
        }

        /// <summary>
        /// Completion callback for each receive slice. It adds the received count to Offset and
        /// subtracts it from Remaining. It sets Event when the chunk is complete or on hard abort,
        /// and otherwise issues the next slice with the same callback, so a chunk is finished by a
        /// chain of callbacks while Send waits on Event.
        /// </summary>
        private void DataReceived(IAsyncResult result)
        {
            ConnectionInfo fn = result.AsyncState as ConnectionInfo;

            try
            {
                int amount = fn.Socket.EndReceive(result);
                fn.Offset += amount;
                fn.Remaining -= amount;

                // case that every byte was sent in this packet
                if (fn.Remaining == 0 )
                {
                    fn.Event.Set();
                }
                else if (HardAborted)
                {
                    fn.Event.Set();
                }
                else
                {
                    // we didnt recieve whole chunk, contiue recieving
                    IAsyncResult resulty = fn.Socket.BeginReceive(fn.Buffer.Buffer, fn.Offset, (fn.Remaining < TCP_WINDOW_MAX) ? fn.Remaining : TCP_WINDOW_MAX, SocketFlags.None, _callback, fn);

                    // Each continuation also waits up to 60 seconds on its slice and closes the
                    // socket on timeout.
                    if (!resulty.AsyncWaitHandle.WaitOne(60000, false))
                    {
                        // then time out!
                        fn.Socket.Close();
                    }
                }
            }
            catch
            {
                // Any receive failure signals Event so that Send does not wait forever; a failure
                // of Set itself, for instance once Send's cleanup has nulled Event, is swallowed.
                try
                {
                    // set the manual wait object
                    fn.Event.Set();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// True only if every character is 0-9, A-F or a-f; an empty string passes.
        /// </summary>
        private bool HashIsLegal(string hash)
        {
            foreach (char c in hash)
            {
                // The character code ranges are 48-57 for digits, 65-70 for A-F and 97-102 for
                // a-f.
                if (!((c > 47 && c < 58)|| (c > 64 && c < 71) ||(c > 96 && c < 103)))
                {
                    return false;
                }
            }
            return true;
        }

        public void UpdateStream(long maxbps)
        {
            // P2P transfers have no setting for maxbps so do nothing.
        }

        #endregion

        #region IDataTransferObject Members

        public long TotalSize { get { return _details.Size; } }

        public long CurrentBps
        {
            get 
            {
                // Bytes received since the stream opened divided by elapsed seconds; for example,
                // 1000000 bytes in 4 s gives 250000. Negative results are clamped to 0.
                long bps = (long)((CurrentPosition - _startposition) / (DateTime.Now - _starttime).TotalSeconds);
                return (bps < 0) ? 0 : bps;
            }
        }

        public string Path
        {
            get 
            {
                return (_fileData == null) ? "" : _fileData.Path;
            }
        }

        public bool Aborted
        {
            get 
            {
                return (HardAborted ||SoftAborted);
            }
        }

        public bool HardAborted { get; private set; }

        public bool SoftAborted { get; private set; }

        public event TransferFinishedDelegate TransferFinished;

        public event TransferStartedDelegate TransferStarted;

        /// <summary>
        /// Public form that always waits for Send to finish cleaning up.
        /// </summary>
        public void  HardAbort(bool fromFilesystem)
 	    {
            HardAbort(true, fromFilesystem);
        }

        /// <summary>
        /// Sets the flag and reason. When wait is true and Send has created _waitEvent, it blocks
        /// until Send's finally sets it.
        /// </summary>
        public void HardAbort(bool wait, bool fromFilesystem)
        {
            try
            {
                // A repeated call returns at once, without waiting again.
                if (HardAborted) return;
                HardAborted = true;
                AbortReason = (fromFilesystem) ? TransferFailedReason.AbortFilesystem : TransferFailedReason.AbortUser;
                if (!wait) return;

                if (_waitEvent != null)
                {
                    bool pausing = false;
                    // If transfers are paused, the pause event is set so that the receive loop can
                    // get past its WaitOne and exit; it is reset afterwards only if this call was
                    // the one that set it.
                    if (!_synchronisationHandler.P2PTransfersPaused.IsSet)
                    {
                        pausing = true;
                        _synchronisationHandler.P2PTransfersPaused.Set();
                        System.Threading.Thread.Sleep(0);
                    }
                    _waitEvent.WaitOne();

                    if (pausing)
                        _synchronisationHandler.P2PTransfersPaused.Reset();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only flags the abort. The loop stops before the next header, and the flush condition's
        /// Aborted test writes out the data already buffered.
        /// </summary>
        public void  SoftAbort(bool isPriority)
 	    {
            SoftAborted = true;
            AbortReason = (isPriority) ? TransferFailedReason.AbortSoftfPriority : TransferFailedReason.AbortSoft;
        }

        public bool InProcess
        {
            get 
            {
                return _inprogress;
            }
        }

        public int PercentComplete
        {
            get 
            {
                // Received bytes as a whole percentage of the size; for example, 250 of 1000 gives
                // 25.
                return (int)(((double)CurrentPosition / (double)this.Size) * 100);
            }
        }

        public long Size
        {
            get
            {
                return _details.Size;
            }
        }

        public event ProgressChangedDelegate ProgressChanged;

        /// <summary>
        /// Clears both flags but leaves AbortReason unchanged.
        /// </summary>
        public void ResetAbortFlag()
        {
            HardAborted = false;
            SoftAborted = false;
        }

        public void Fail(TransferFailedReason reason)
        {
            if (TransferFinished != null)
                TransferFinished(this, false, reason);
        }

        /// <summary>
        /// Includes bytes received but not yet written to the file.
        /// </summary>
        public long CurrentPosition
        {
            get 
            {
                return _position;
            }
        }

        #endregion

        #region SyncObject Members

        public override SyncDirection Direction
        {
            get 
            {
                return SyncDirection.Down;
            }
        }

        public override string DisplayName
        {
            get
            {
                return (_fileData == null) ? "" : string.Format (this.GetResourceString("FileDownloadObject_Downloading"), _fileData.FileName);
            }
        }

        #endregion

        #region ISyncObject Members

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }

        #endregion

        #region IEquatable<IDataTransferObject> Members

        /// <summary>
        /// Equality is decided by SyncObject.
        /// </summary>
        public bool Equals(IDataTransferObject other)
        {
            return base.Equals(other);
        }

        #endregion
    }
}
