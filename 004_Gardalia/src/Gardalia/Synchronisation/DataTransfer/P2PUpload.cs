/*
 * Streams a locally stored file to a peer over an already-open stream, resuming from the offset
 * the peer asked for. The constructor decodes the request details and finds a local file whose
 * data id and hash match. Send then re-checks that match and reads the file in pool-buffer-sized
 * blocks. It writes each block as sub-chunks of at most 512 KB, each preceded by an 8-byte
 * length-and-CRC header. Each sub-chunk goes out as a chain of asynchronous writes continued by
 * DataSent, while Send waits on a shared ConnectionInfo event; abort flags set from other threads
 * are checked between sub-chunks, and the outcome is reported through TransferFinished.
 */
using System;
using System.Text;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Metadata;
using System.Threading;
using System.IO;
using Gardalia.Communications.BufferPool;
using Gardalia.Communications;
using Gardalia.Crypto;
using System.Net.Sockets;
using System.Diagnostics.CodeAnalysis;

namespace Gardalia.Synchronisation.DataTransfer
{
    public class P2PUpload : SyncObject, Gardalia.Interfaces.IDirectTransferObject, IEquatable<IDataTransferObject>
    {
        private const string LOGNAME = "P2PUpload";
        /// <summary>
        /// Largest size of a single BeginWrite (65,535 bytes); a header plus sub-chunk longer than
        /// this is split into several chained writes.
        /// </summary>
        private const int TCP_WINDOW_MAX = (64 * 1024) - 1;

        private string _filepath = "";
        private string _id = "";

        private DownloadDetails _details = null;
        private PeerInfo _peer = null;
        /// <summary>
        /// Created at the start of Send and set, then closed, in its finally; HardAbort waits on it
        /// to learn that Send has exited, and it is null outside Send.
        /// </summary>
        private IWaitObject _waitEvent = null;

        /// <summary>
        /// Resume point and start time of the current Send, kept so CurrentBps counts only bytes
        /// sent in this session.
        /// </summary>
        private long _startposition;
        private long _position;
        private long _totalsize;
        private DateTime _starttime;

        private Stream _stream;

        private bool _inprogress = false;
        private AsyncCallback _callback;
        /// <summary>
        /// Reported when a transfer ends early after an abort; HardAbort sets it only on its first
        /// effective call, SoftAbort on every call.
        /// </summary>
        private TransferFailedReason AbortReason = TransferFailedReason.AbortOther;

        /// <summary>
        /// State shared by the Send thread and the DataSent callbacks for one sub-chunk: Offset is
        /// the next buffer byte to write, Remaining the unsent bytes including the header,
        /// ChunkSize the size of the write in flight, and Event signals that the write chain has
        /// finished or stopped.
        /// </summary>
        private class ConnectionInfo
        {
            [SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily")]
            public ConnectionInfo(Stream s, MemBuffer buff)
            {
                Output = s;
                Buffer = buff;
                Offset = 0;

                Event = new ManualResetEvent(false);
            }

            public Stream Output { get; set; }
            public MemBuffer Buffer { get; set; }
            public int Offset { get; set; }
            public ManualResetEvent Event { get; private set; }
            public int ChunkSize { get; set; }
            public int Remaining { get; set; }

        }

        public P2PUpload(IUserSession session, byte[][] data, string fileid, Stream stream, PeerInfo peer)
            : base(session, fileid)
        {
            // Only the first element of data is decoded; it supplies the file id, data id, hash,
            // total size and resume offset used below.
            _details = new DownloadDetails(data[0]);
            _id = fileid;

            GardaliaFileData metadata = session.MetadataHandler.LoadFileData(_details.FileId);

            // The file named in the request is used only if it is not deleted and still has the
            // requested data id and hash.
            if (metadata != null && !metadata.Deleted && metadata.DataId == _details.DataId && metadata.Hash == _details.Hash)
            {
                _filepath = metadata.Path;
                _id = metadata.Id;
            }
            else
            {
                //attempt to locate the file by data id
                GardaliaFileData[] files = _usersession.MetadataHandler.GetFilesByDataid(_details.DataId);
                // The first live file with the same data id and hash wins, and its id is written
                // back into _details.FileId so Send loads that file; if none matches, _filepath
                // stays empty and _id keeps the passed fileid.
                foreach (GardaliaFileData file in files)
                {
                    if (file != null && !file.Deleted && file.DataId == _details.DataId && file.Hash == _details.Hash)
                    {
                        _filepath = file.Path;
                        _id = file.Id;
                        _details.FileId = file.Id;
                        break;
                    }
                }
            }

            _peer = peer;


            _stream = stream;



            _callback = new AsyncCallback(DataSent);


        }

        public string ID
        {
            get
            {
                return _id;
            }
        }

        public bool IsPartialTransfer
        {
            get
            {
                return false;
            }
        }

        public string PeerName { get { return _peer.Label; } }

        /// <summary>
        /// Runs synchronously on the calling thread. It returns false only when it stops before
        /// sending anything; otherwise it returns true even if the upload fails, and success or
        /// failure is reported through TransferFinished.
        /// </summary>
        public bool Send()
        {
            GardaliaFileData entry = _usersession.MetadataHandler.LoadFileData(_details.FileId);

            if (entry == null || entry.Deleted)
            {
                LogEvent("Exiting as file is null or deleted");
                if (TransferFinished != null)
                    TransferFinished.Invoke(this, false, TransferFailedReason.FileDeleted);
                return false;
            }

            // Checked again here because the file may have changed since the constructor matched
            // it.
            if (entry.DataId != _details.DataId || entry.Hash != _details.Hash)
            {
                LogEvent("Exiting as file data no longer matches");
                if (TransferFinished != null)
                    TransferFinished.Invoke(this, false, TransferFailedReason.FileChanged);
                return false;
            }

            _filepath = entry.Path;
            _id = entry.Id;
            MemBuffer buffer = _synchronisationHandler.P2Ppool.GetNextFreeBuffer();

            // The first 8 bytes of the buffer are reserved for a header, so each block carries the
            // buffer length minus 8 data bytes.
            int chunksize = buffer.Buffer.Length - 8;

            _waitEvent = _usersession.Factory.GetWaitObject(false);

            try
            {
                if (Aborted)
                {
                    LogEvent("Exiting as transfer aborted");
                    if (TransferFinished != null)
                        TransferFinished.Invoke(this, false, AbortReason);
                    return false;
                }

                LogEvent("Beginning data transfer for {0} to {1}", entry.Id, _peer.IPAddress.ToString());



                using (Stream s = _usersession.MetadataHandler.OpenFile(entry, false, false))
                {
                    // Sending resumes at the size the peer already holds rather than at zero.
                    _position = _details.CurrentSize;

                    _startposition = _position;
                    _starttime = DateTime.Now;
                    _totalsize = _details.Size;

                    if (ProgressChanged != null)
                        ProgressChanged(this);


                    _inprogress = true;

                    s.Seek(_position, SeekOrigin.Begin);

                    ConnectionInfo conninfo = new ConnectionInfo(_stream, buffer);

                    DateTime lastprogress = DateTime.Now;

                    try
                    {
                        while (_position < _totalsize && !Aborted)
                        {
                            int progress = 0;
                            // The smaller of the bytes left and one block; e.g. with Size
                            // 1,000,000, position 900,000 and chunksize 262,136, toread is
                            // 100,000.
                            int toread = _totalsize - _position < chunksize ? (int)(_totalsize - _position) : chunksize;


                            int bufferOffset = 8; //Set write data offset in buffer AFTER crc area

                            int totalread = 0;
                            // Read may return fewer bytes than asked, so this loops until the
                            // block is full; a zero read first means the file is shorter than
                            // Size, and the EndOfStreamException ends the upload as a Connection
                            // failure.
                            while (totalread < toread)
                            {
                                int n = s.Read(buffer.Buffer, 8 + totalread, toread - totalread);
                                if (n <= 0)
                                    throw new EndOfStreamException();
                                totalread += n;
                            }


                            while (progress < toread && !Aborted)
                            {
                                int chunklength = toread - progress < 512 * 1024 ? toread - progress : 512 * 1024;

                                // The CRC covers only the chunklength data bytes starting at
                                // bufferOffset, not the header.
                                uint localChecksum = Crc32Calc.GetCrcValue(Crc32Calc.ChecksumStart(), (uint)bufferOffset, buffer.Buffer, (uint)chunklength);

                                //Place chunk length + checksum in the 8 byte header in front of the chunk
                                System.Buffer.BlockCopy(BitConverter.GetBytes(chunklength), 0, buffer.Buffer, bufferOffset - 8, 4);
                                // The header goes into the 8 bytes just before the sub-chunk: for
                                // the first one that is the reserved space, for later ones it
                                // overwrites the tail of the previous sub-chunk, which has already
                                // been sent. BitConverter writes both fields in the machine's byte
                                // order.
                                System.Buffer.BlockCopy(BitConverter.GetBytes(localChecksum), 0, buffer.Buffer, bufferOffset - 4, 4);

                                conninfo.Offset = bufferOffset - 8;
                                conninfo.Remaining = chunklength + 8;

                                conninfo.Event.Reset();

                                // The first write is capped at 65,535 bytes and DataSent chains
                                // the rest; e.g. chunklength 100,000 gives 100,008 bytes, written
                                // as 65,535 then 34,473, after which Remaining is 0 and Event is
                                // set.
                                conninfo.ChunkSize = chunklength + 8 < TCP_WINDOW_MAX ? chunklength + 8 : TCP_WINDOW_MAX;

                                IAsyncResult wr = conninfo.Output.BeginWrite(conninfo.Buffer.Buffer, conninfo.Offset, conninfo.ChunkSize, _callback, conninfo);

                                // Only this first write is time-limited here; if it does not
                                // finish within 60 seconds the throw ends the upload as a
                                // Connection failure.
                                if (!wr.AsyncWaitHandle.WaitOne(60000, false))
                                {
                                    throw new Exception("Socket timeout");
                                }

                                // Waited on without a timeout; DataSent sets it on every path:
                                // completion, hard abort, an exception, or a chained write not
                                // finishing within 60 seconds.
                                conninfo.Event.WaitOne();

                                // Unsent bytes mean the write chain stopped early; after a hard
                                // abort that is expected, and the outer loop then ends because
                                // Aborted is true.
                                if (conninfo.Remaining != 0 && !HardAborted)
                                    throw new Exception("Unknown socket error");

                                _position += chunklength;
                                progress += chunklength;
                                bufferOffset += chunklength;

                                // Progress events are throttled to at most one every 500 ms.
                                if (ProgressChanged != null && (DateTime.Now - lastprogress).TotalMilliseconds > 500)
                                {
                                    ProgressChanged(this);
                                    lastprogress = DateTime.Now;
                                }

                                // Between sub-chunks the upload blocks until the shared
                                // P2PTransfersPaused event is set; HardAbort sets it briefly so a
                                // blocked upload can reach its abort check.
                                _synchronisationHandler.P2PTransfersPaused.WaitOne();
                            }


                        }
                    }
                    finally
                    {
                        // Runs even when the loop throws, so the event is always closed; the pool
                        // buffer itself is returned in the outer finally.
                        conninfo.Buffer = null;
                        conninfo.Event.Close();
                        conninfo.Output = null;
                    }
                }

                LogEvent("Uploaded to {0} of {1}. Aborted {2}", _position, _totalsize, Aborted);

                // A clean exit counts as success only when every byte up to Size was sent. A soft
                // or hard abort in the middle is reported with the recorded abort reason.
                if (TransferFinished != null)
                {
                    if (_position == _totalsize)
                        TransferFinished(this, true, TransferFailedReason.None);
                    else
                        TransferFinished(this, false, Aborted ? AbortReason : TransferFailedReason.Unknown);
                }

            }
            catch (Exception ex)
            {
                // Any exception, including timeouts and short file reads, is logged and reported
                // as a Connection failure.
                _usersession.LogEvent(this, ex.ToString());
                if (TransferFinished != null)
                    TransferFinished(this, false, TransferFailedReason.Connection);
            }
            finally
            {

                // The buffer goes back to the pool, and _waitEvent is set before closing so a
                // HardAbort waiting on it is released.
                buffer.Dispose();
                _waitEvent.Set();
                _waitEvent.Close();
                _waitEvent = null;

                _inprogress = false;
            }
            return true;
        }

        /// <summary>
        /// Completion callback for every BeginWrite in a sub-chunk's chain. It advances Offset and
        /// Remaining by the finished write, then either sets Event or starts the next write of at
        /// most 65,535 bytes with itself as the callback.
        /// </summary>
        private void DataSent(IAsyncResult result)
        {
            ConnectionInfo conn = result.AsyncState as ConnectionInfo;

            try
            {
                conn.Output.EndWrite(result);

                conn.Offset += conn.ChunkSize;
                conn.Remaining -= conn.ChunkSize;

                if (conn.Remaining == 0)
                {
                    conn.Event.Set();
                }
                else if (HardAborted)
                {
                    conn.Event.Set();
                }
                else
                {
                    int toSend = conn.Remaining > TCP_WINDOW_MAX ? TCP_WINDOW_MAX : conn.Remaining;
                    conn.ChunkSize = toSend;
                    IAsyncResult read = conn.Output.BeginWrite(conn.Buffer.Buffer, conn.Offset, toSend, _callback, conn);
                    // This blocks the callback thread for up to 60 seconds; on timeout Event is
                    // set with Remaining still non-zero, so Send throws unless hard aborted.
                    if (!read.AsyncWaitHandle.WaitOne(60000, false))
                    {
                        conn.Event.Set();
                    }
                }
            }
            catch
            {
                // Any failure in EndWrite or in chaining still sets Event so Send is not left
                // waiting forever; a failure to set it is swallowed.
                try
                {
                    conn.Event.Set();
                }
                catch
                {
                }
            }


        }

        public long TotalSize
        {
            get
            {
                return _totalsize;
            }
        }

        public long CurrentBps
        {
            get
            {
                // Bytes sent this session divided by elapsed seconds; e.g. resumed at 1,000,000,
                // now at 3,000,000 after 4 seconds gives 500,000. Negative results are clamped to
                // 0.
                long bytespersecond = (long)((double)(CurrentPosition - _startposition) / (DateTime.Now - _starttime).TotalSeconds);
                return bytespersecond < 0 ? 0 : bytespersecond;
            }
        }

        public long CurrentPosition
        {
            get
            {
                return _position;
            }
        }

        public int PercentComplete
        {
            get
            {
                // Truncated toward zero; e.g. 250,000 of 1,000,000 gives 25.
                return (int)((((double)CurrentPosition / (double)this.Size) * 100));
            }
        }

        public long Size
        {
            get
            {
                return _totalsize;
            }
        }

        public void HardAbort(bool fromFilesystem)
        {
            HardAbort(true, fromFilesystem);
        }

        /// <summary>
        /// Only the first call has effect, so the first reason is kept. With wait set, it blocks
        /// until a running Send has finished.
        /// </summary>
        public void HardAbort(bool wait, bool fromFilesystem)
        {
            try
            {
                if (HardAborted)
                    return;

                HardAborted = true;

                AbortReason = fromFilesystem ? TransferFailedReason.AbortDelete : TransferFailedReason.AbortSync;

                if (!wait)
                    return;

                //Wait for a running transfer to finish
                if (_waitEvent != null)
                {
                    bool pause = false;
                    // When transfers are paused, Send may be blocked on P2PTransfersPaused;
                    // setting it lets the loop reach its abort check, and the paused state is
                    // restored afterwards.
                    if (!_synchronisationHandler.P2PTransfersPaused.IsSet)
                    {
                        pause = true;
                        _synchronisationHandler.P2PTransfersPaused.Set();
                        Thread.Sleep(0);
                    }

                    this._waitEvent.WaitOne();

                    if (pause)
                        _synchronisationHandler.P2PTransfersPaused.Reset();
                }
            }
            catch
            {
                //NOOP
            }
        }

        /// <summary>
        /// Only flags the transfer; Send stops after the sub-chunk in flight, and each call
        /// overwrites the reason.
        /// </summary>
        public void SoftAbort(bool isPriority)
        {
            SoftAborted = true;

            AbortReason = isPriority ? TransferFailedReason.AbortPriority : TransferFailedReason.AbortQueue;
        }

        public bool Aborted
        {
            get
            {
                return this.HardAborted || this.SoftAborted;
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily")]
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
        public bool HardAborted { get; private set; }

        [SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily")]
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
        public bool SoftAborted { get; private set; }

        public bool InProcess
        {
            get
            {
                return _inprogress;
            }
        }

        public string Path
        {
            get
            {
                return _filepath;
            }
        }


        /// <summary>
        /// Clears both flags but leaves AbortReason as it was.
        /// </summary>
        public void ResetAbortFlag()
        {
            HardAborted = false;
            SoftAborted = false;
        }


        public event ProgressChangedDelegate ProgressChanged;

        public event TransferFinishedDelegate TransferFinished;

        public event TransferStartedDelegate TransferStarted;

        /// <summary>
        /// Raises TransferFinished with the given reason without changing any transfer state.
        /// </summary>
        public void Fail(TransferFailedReason reason)
        {
            if (TransferFinished != null)
                TransferFinished(this, false, reason);
        }

        /// <summary>
        /// Rate limits are ignored; the upload writes as fast as the stream accepts.
        /// </summary>
        public void UpdateStream(long maxbps)
        {
            //NOOP
        }

        public override string LogName
        {
            get { return LOGNAME; }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Up; }
        }

        public bool Equals(IDataTransferObject other)
        {
            return base.Equals(other);
        }
    }

}
