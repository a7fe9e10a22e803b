/*
 * Uploads one file's contents to the server as a series of request and reply messages, and tracks
 * the upload's progress, speed and aborts. The Message getter checks the stored file record and
 * builds the first request: a block-hash probe for a partial upload or a plain upload-details
 * request. TransmissionComplete then passes each server reply to a handler, which either stores
 * the next request in _message or ends the exchange. Data goes out by reading the file into a
 * pooled buffer and writing slices of it over several throttled streams at once, while
 * SendCallback advances a shared position that the progress timer and PercentComplete read. A
 * running CRC32 kept in the file record lets an interrupted upload resume, and a checksum mismatch
 * leads to sending block signatures of the part already uploaded instead of data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

using Gardalia.Communications.BufferPool;
using Gardalia.Crypto;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.IO;
using Gardalia.Objects;
using Gardalia.Objects.Security;
using Gardalia.SocketClient;
using Gardalia.Synchronisation.DownSync;
using Gardalia.Synchronisation.LiveSync;

using File = Gardalia.Objects.File;

namespace Gardalia.Synchronisation.DataTransfer
{
	/// <summary>
	/// One instance follows one file id through repeated requeues. Its fields carry state from one
	/// server reply to the next, so a handler may rely on values that an earlier reply set, such as
	/// _uploaddetails, _rule, _partialhashes or _pud.
	/// </summary>
	public class FileUploadObject : SyncObject, IDataTransferObject
	{
		private const string LOGNAME = "FileUploadObject";
		/// <summary>
		/// Largest byte count passed to a single BeginWrite. Each stream slice goes out as a chain
		/// of writes of at most this size, e.g. a 524,288-byte slice is sent as eight 65,535-byte
		/// writes plus one of 8 bytes.
		/// </summary>
		private const int TCP_WINDOW_MAX = 65535;
		public const int STAGING_BUFFER_SIZE = 10485760;
		/// <summary>
		/// Number of slots in the rolling speed ring; CurrentBps averages the slots that are
		/// filled.
		/// </summary>
		private const short ROLLINGBPSSIZE = 30;
		/// <summary>
		/// Seconds that must pass since _starttime before UpdateCallback records a new speed
		/// sample.
		/// </summary>
		private const int UPDATESPEEDWINDOW = 10;
		/// <summary>
		/// Chunk size used when reading a block for hashing in PerformPartialUpload.
		/// </summary>
		private const int READ_BUFFER = 1024;
		
		/// <summary>
		/// The request this object sends next. The Message getter builds it lazily when it is null,
		/// and reply handlers either replace it or set it to null to force a rebuild from the file
		/// record.
		/// </summary>
		private Message _message;
		private UploadDetails _uploaddetails;
		private GardaliaFileData _filedata;
		private string _displayname = String.Empty;
		/// <summary>
		/// Set by UploadComplete when a backup file changed during upload, so that DataFinalized
		/// requeues instead of reporting success.
		/// </summary>
		private bool _retry = false;
		private ManualResetEvent _resetevent;
		/// <summary>
		/// Makes PercentComplete report 100 once the server has confirmed the data.
		/// </summary>
		private bool _completed = false;
		
		/// <summary>
		/// True when the last send loop moved _currentposition all the way to the upload's end;
		/// DataFinalized requeues when it is false.
		/// </summary>
		private bool _uploadcomplete = false;
		private long _totalsize = 0L;
		private long _size;
		/// <summary>
		/// Count of confirmed bytes, including those the server already held at resume. Several
		/// stream callbacks add to it at once, so SendCallback uses Interlocked.
		/// </summary>
		private long _currentposition = 0L;
		private bool _success = false;
		private int _connectioncount = 1;
		
		private bool _inprocess = false;
		private string _fileid;
		/// <summary>
		/// Signalled by Complete, which also records the outcome in _success.
		/// </summary>
		private IWaitObject _waitEvent;
		
		/// <summary>
		/// Flips on each ConnectionTerminated failure. The first drop resends the same message, the
		/// second rebuilds it, and then the cycle starts again.
		/// </summary>
		private bool _resend = false;
		/// <summary>
		/// Unprocessed content changes counted when an upload starts; after a confirmed upload,
		/// UpdateChangeLog removes this many.
		/// </summary>
		private int _changecount;
		
		/// <summary>
		/// Set after a server error or an unusable hash list, so that the next message built skips
		/// the partial-upload attempt.
		/// </summary>
		private bool _forceFullUpload = false;
		private bool _isPartial = false;
		
		/// <summary>
		/// The write streams opened for one upload, one per connection; UpdateStream divides the
		/// speed limit among them.
		/// </summary>
		private ThrottledStreamWrapper[] _streams;
		
		/// <summary>
		/// Start of the current speed-sample window; it is reset after each sample and after a
		/// pause.
		/// </summary>
		private DateTime _starttime;
		private long _startpos;
		private Timer _updatetimer;
		
		/// <summary>
		/// Ring of speed samples in bytes per second. It stays empty until the first sample, then
		/// holds ROLLINGBPSSIZE slots, where -1 marks a slot not yet used.
		/// </summary>
		private long[] rollingBps = new long[0];
		private string _path;
		/// <summary>
		/// Next slot to write in rollingBps; it wraps to 0 after the last slot.
		/// </summary>
		private short _speedPos;

		/// <summary>
		/// Partial-upload rule filled by ShouldAttemptPartialUpload. The hashing in
		/// PerformPartialUpload needs it, and FileGotHashList ignores a hash list when it is null.
		/// </summary>
		private PartialUploadRule _rule = null;
		/// <summary>
		/// Blocks the server listed for comparison. They are kept to build the partial read stream
		/// and the finalize packet.
		/// </summary>
		private FileHashItem[] _partialhashes = null;
		/// <summary>
		/// Partial upload details from the server, sent back inside FinalizePartialFileData.
		/// </summary>
		private PartialUploadDetails _pud = null;
		
		/// <summary>
		/// Running CRC32 state over the bytes sent so far. It is stored raw in the file record for
		/// resume, and finalized after the loop for comparison with the server.
		/// </summary>
		private uint _checksum;
		/// <summary>
		/// Value of _checksum before the last batch, so that a server checksum lagging one batch
		/// behind still matches in UploadComplete.
		/// </summary>
		private uint _oldchecksum;

		/// <summary>
		/// Reason reported when an abort ends the transfer; HardAbort and SoftAbort set it.
		/// </summary>
		private TransferFailedReason AbortReason = TransferFailedReason.AbortOther;

		/// <summary>
		/// Picks the backup data path or the sync path for Path before the record is loaded, and
		/// records the local size as the initial Size. The full record is loaded only when Message
		/// is first read.
		/// </summary>
		public FileUploadObject(IUserSession session, GardaliaFileData filedata) : base(session, filedata.Id)
		{
			_waitEvent = session.Factory.GetWaitObject(false);
			_path = filedata.Backup ? filedata.FullDataPath : filedata.Path;
			_fileid = filedata.Id;
			_displayname = String.Format(GetResourceString("FileUpload_Uploading"), filedata.FileName);
			
			LogEvent("Upload for {0}", filedata.FileName);
			_size = _usersession.MetadataHandler.GetFileSize(filedata);
		}
		
		/// <summary>
		/// Uses SyncObject's equality for the transfer interface as well.
		/// </summary>
		public bool Equals(IDataTransferObject other)
		{
			return base.Equals(other);	
		}

		public override string DisplayName
		{
			get
			{
				return _displayname;
			}
		}

		public override SyncDirection Direction
		{
			get
			{
				return SyncDirection.Up;
			}
		}

		/// <summary>
		/// Built once and then cached. It reloads the record and returns null, usually after
		/// reporting why, when the file is gone, has no hash, is a duplicate, must not be
		/// transferred, shows two different sizes, has no content change, or is a backup file that
		/// is missing or has changed. Otherwise it picks a PerformPartialUpload probe when the rule
		/// allows it and no full upload was forced, and a GetUploadDetails request in all other
		/// cases.
		/// </summary>
		public override Message Message
		{
			get
			{
				if (_message == null)
				{
					_filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
					if (_filedata == null || _filedata.Deleted)
					{
						LogEvent("Returning file as file has been deleted");
						if (TransferFinished != null)
							TransferFinished(this, false, TransferFailedReason.FileDeleted);
						return null;
					}
					
					long fullsize = _usersession.MetadataHandler.GetFileSize(_filedata, false);
					long pathsize = _usersession.MetadataHandler.GetFileSize(_filedata, true);
					
					// Any of these conditions ends the attempt. The branches below choose the
					// reported reason in a fixed order, so a file with no hash reports FileChanged
					// even when it is also a duplicate.
					if (String.IsNullOrEmpty(_filedata.Hash) || _filedata.Duplicate || !_usersession.MetadataHandler.ShouldTransfer(_filedata) || fullsize != pathsize)
					{
						TransferFailedReason reason = TransferFailedReason.Unknown;
						if (_filedata == null)
						{
							reason = TransferFailedReason.FileDeleted;
							LogEvent("Returning null because filedata was null");
						}
						else if (_filedata.Deleted)
						{
							reason = TransferFailedReason.FileDeleted;
							LogEvent("Filedata was deleted");
						}
						else if (String.IsNullOrEmpty(_filedata.Hash))
						{
							reason = TransferFailedReason.FileChanged;
							
							// The file has no hash yet, so a contents-change job is queued to
							// produce one before a later upload.
							SyncObject fileChangeObject = new FileContentsChangeObject(_usersession, _filedata.Id, _filedata.Path);
							Transmit(new SyncItem(fileChangeObject));
							
							LogEvent("Filedata has no hash, requeing contents change");
						}
						else if (fullsize != pathsize)
						{
							// When a backup file's source has vanished, the skip is recorded as
							// not found and the method reports and returns early, without queuing
							// a rehash.
							if (_filedata.Backup && !_usersession.MetadataHandler.CheckBackupFileExists(_filedata))
							{
								_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.FileNotFound);
								Fail(TransferFailedReason.FileDeleted);
								return null;
							}
							if (_filedata.Backup)
							{
								// Add to skipped file manager
								_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.Changing);
							}

							reason = TransferFailedReason.FileChanged;
							
							SyncObject fileChangeObject = new FileContentsChangeObject(_usersession, _filedata.Id, _filedata.Path);
							Transmit(new SyncItem(fileChangeObject));

							LogEvent("Filedata has invalid size, requeing contents change");
						}
						else if (_filedata.Duplicate)
						{
							// A duplicate ends the attempt with no failure reason.
							reason = TransferFailedReason.None;
							
							LogEvent("Filedata is marked as a duplicate");
						}
						else if (_filedata.Backup && !_usersession.MetadataHandler.BackupSet.IsIncludedForBackup(_filedata.FullDataPath, true))
						{
							_usersession.MetadataHandler.SkippedFileManager.RemoveItem(_filedata.Id);
						}

						
						if (TransferFinished != null)
							TransferFinished(this, false, reason);
						
						return null;
					}

					// With no pending content change there is nothing to upload; this path returns
					// null without reporting.
					if (!_filedata.ChangeLogContains(ChangeType.Contents))
					{
						return null;
					}
					
					if (_filedata.Backup)
					{
						if (!_usersession.MetadataHandler.CheckBackupFileExists(_filedata))
						{
							// Add to skipped file manager
							_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.FileNotFound);
							Fail(TransferFailedReason.FileDeleted);
							return null;
						}
						
						// The backup copy has changed. The hash is cleared and saved so the queued
						// contents-change job computes it again, and the upload fails as
						// FileChanged. The same sequence repeats in the later handlers.
						if (!_usersession.MetadataHandler.CheckBackupFileDetails(_filedata))
						{
							// Add to skipped file manager
							_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.Changing);

							LogEvent("Backup item has changed. requeuing hash for ID {0}", _filedata.Id);
							_filedata.Hash = null;
							_usersession.MetadataHandler.SaveFileData(_filedata);
										
							SyncObject fileChangeObject = new FileContentsChangeObject(_usersession, _filedata.Id, _filedata.Path);
							Transmit(new SyncItem(fileChangeObject));
							
							Fail(TransferFailedReason.FileChanged);
							return null;
						}
					}
					
					// Size is read again here because the file may have changed since
					// construction; the value is passed twice to the upload details.
					_size = _usersession.MetadataHandler.GetFileSize(_filedata);
					_uploaddetails = new UploadDetails(_filedata.DataId, _size, _size, _filedata.Hash, _filedata.Id, _filedata.FullChecksum, _filedata.Backup);
					// ShouldAttemptPartialUpload also fills _rule, which PerformPartialUpload and
					// FileGotHashList read later.
					if (!_forceFullUpload && _usersession.MetadataHandler.ShouldAttemptPartialUpload(_filedata, out _rule))
					{
						_message = new Message(MessageCode.PerformPartialUpload, new FileId(_filedata.Id, _filedata.Backup));
					}
					else
					{
						_message = new Message(MessageCode.GetUploadDetails, _uploaddetails);
					}
				}
				return _message;
			}
		}

		/// <summary>
		/// A dropped connection reports Connection and requeues. The first drop keeps _message so
		/// the same request is sent again; the second clears it so Message builds a fresh request.
		/// Other failures report Unknown and go to the base handling.
		/// </summary>
		public override void TransmissionFail(FailureReason reason, string message)
		{
			if (reason == FailureReason.ConnectionTerminated)
			{
				if (TransferFinished != null)
					TransferFinished(this, false, TransferFailedReason.Connection);
				if (!_resend)
				{
					//_resend the message if we fail once.. should resume automatically from the server
					HardAborted = true;
					ReQueue();
					_resend = true;
				}
				else
				{
					//_resend failed. so get the upload details required for resume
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
		
		/// <summary>
		/// Passes each server reply to its handler. _resend is cleared first, because any reply
		/// shows the connection worked. Handlers that return false have left the next request in
		/// _message, or cleared it for a rebuild. Handlers that return true have finished, failed
		/// or requeued the object.
		/// </summary>
		public override bool TransmissionComplete(Message msg)
		{
			_resend = false;
			base.TransmissionComplete(msg);
			switch (msg.Code)
			{
				case MessageCode.DataExists:
					return DataExists(msg);					
				case MessageCode.Retry:
					return Retry();
				case MessageCode.DataChanged:
					return DataChanged(msg);
				case MessageCode.FileDeleted:
					return FileDeleted();
				
				case MessageCode.UploadDetails:
					return UploadDetails(msg);
				case MessageCode.PartialUploadDetails:
					return PartialUploadDetails(msg);
				case MessageCode.UploadComplete:
					return UploadComplete(msg);
				case MessageCode.FileDataFinalized:
					return DataFinalized();
				case MessageCode.ThumbnailSet:
					return true;
					
				case MessageCode.SignatureResult:
					return SignatureResult(msg);

				case MessageCode.DataLocked:
					if (TransferFinished != null)
						TransferFinished(this, false, TransferFailedReason.DataLocked);
					LogEvent("Receieved DataLocked, exiting");
					return true;
					
				case MessageCode.FileGotHashList:
					return FileGotHashList(msg);
				case MessageCode.FileNoHashList:
					// The server has no stored hash list, so the partial path is dropped in favour
					// of a plain upload-details request that reuses the details built in Message.
					_message = new Message(MessageCode.GetUploadDetails, _uploaddetails);
					return false;
				case MessageCode.DontPerformPartialUpload:
					_message = new Message(MessageCode.GetUploadDetails, _uploaddetails);
					return false;
				case MessageCode.PerformPartialUpload:
					return PerformPartialUpload(msg);
					
				case MessageCode.Error:
					// A server error forces the next attempt to upload the whole file, and clears
					// the cached request so Message rebuilds it.
					if (_filedata.Backup)
					{
						// Add to skipped file manager
						_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.UploadError);
					}
					if (TransferFinished != null)
						TransferFinished(this, false, TransferFailedReason.Unknown);
					_message = null;
					HardAborted = true;
					_forceFullUpload = true;
					return true;
				default:
					LogEvent("Exiting with unhandled response: {0}", msg.Code);
					return true;
			}
		}

		/// <summary>
		/// Answers the server's go-ahead for a partial upload. It hashes the local file in
		/// consecutive blocks sized by _rule and sends the list as FileCompareHashList, with the
		/// file id first. For example, a percentage rule of 5 on a 40,000,000-byte file gives
		/// twenty blocks of 2,000,000 bytes. A fixed 3,000,000-byte rule on a 7,000,000-byte file
		/// gives blocks of 3,000,000, 3,000,000 and 1,000,000.
		/// </summary>
		private bool PerformPartialUpload(Message msg)
		{
			ResetTimeouts(0);
			List<ITransmittable> hashes = new List<ITransmittable>();
			FileId fileid = new FileId(_filedata.Id, _filedata.Backup);
			hashes.Add(fileid);
			
            byte[] readbuf = new byte[READ_BUFFER];
            
		    using (Stream readStream = _usersession.MetadataHandler.OpenFile(_filedata, false, false))
		    {
                try
                {
                    // Blocks are hashed until _totalsize is reached. _totalsize is taken from the
                    // local file size, as no upload details reply may have arrived yet.
                    _totalsize = _size;
                    while (readStream.Position < _totalsize)
                    {
                        long bytesum = 0;
                        long startposition = readStream.Position;
                        // Each block is capped at the bytes left, so the last block can be
                        // shorter.
                        long blocksize = Math.Min((int)_rule.BlockSize, _totalsize - readStream.Position);
                        if (_rule.BlockSizeType == PartialUploadRule.BlockSizeTypes.InPercentage)
                        {
                            // Determine block size based on percentage of file size
                            blocksize = Math.Min((long)(_rule.BlockSize / 100.0d * _totalsize), _totalsize - readStream.Position);
                        }
                        // A size below one byte would never move on, so such a block takes one
                        // read chunk.
                        if (blocksize < 1)
                            blocksize = Math.Min(READ_BUFFER, _totalsize - readStream.Position);

                        // A fresh hasher for each block gives every block its own SHA-256.
                        SHA256 hasher = new SHA256Managed();
                        byte[] buff = new byte[READ_BUFFER];

                        while (readStream.Position < _totalsize)
                        {

                            int read = 0;
                            // Reads at most the bytes this block still lacks. A 2,500-byte block
                            // therefore reads 1,024, then 1,024, then 452.
                            read = readStream.Read(readbuf, 0, (int)Math.Min(readbuf.Length, blocksize - bytesum));

                            bytesum += read;

                            // The block is hashed in READ_BUFFER chunks, and the last chunk is
                            // cut short so that exactly blocksize bytes are hashed. The chunk that
                            // reaches blocksize closes the hash.
                            if (bytesum < blocksize)
                            {
                                hasher.TransformBlock(readbuf, 0, read, buff, 0);
                            }
                            else
                            {
                                hasher.TransformFinalBlock(readbuf, 0, read);
                                break;
                            }
                        }

                        byte[] hash = hasher.Hash;


                        // Offset is the stream position recorded before the block was read.
                        FileHashItem item = new FileHashItem() { Hash = hash, Offset = startposition, Size = blocksize };
                        hashes.Add(item);

                    }
                }
                finally
                {
                    readStream.Close();
                }
            }
			
			// This request is sent next, which is why the method returns false.
			_message = new Message(MessageCode.FileCompareHashList, hashes.ToArray());
			
			return false;
		}
		
		/// <summary>
		/// Runs the data transfer of a partial upload once the server has accepted the compared
		/// hashes. It checks the record against the server's full details and resumes from the
		/// partial CurrentSize. The remaining bytes are streamed over several connections through a
		/// PartialFileStream built from _partialhashes, and UploadComplete is left as the next
		/// request. It follows UploadDetails, except that the upload request carries true as its
		/// last flag and reads go through the listed blocks.
		/// </summary>
		private bool PartialUploadDetails(Message msg)
		{
			_isPartial = true;
			if (TransferStarted != null)
				TransferStarted(this);

			_completed = false;
			// The reply carries two sets of details: PartialData gives the resume point and the
			// size to send, and NewData gives the whole file's data id and hash.
			_pud = new PartialUploadDetails(msg.Data[0]);
			UploadDetails partialDetails = _pud.PartialData;
			UploadDetails fulldetails = _pud.NewData;

			// UploadComplete is queued up front, so every false return below, including a skipped
			// transfer or a caught exception, asks the server for the final state.
			_message = new Message(MessageCode.UploadComplete);

			_filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
			
			if (!_usersession.MetadataHandler.ShouldTransfer(_filedata))
			{
				return false;
			}
			
			//possible fix for the size mismatch error, use the dataid from the file server first
			if (_filedata.DataId != fulldetails.DataId)
			{
				// The server's data id takes precedence. UpdateDataId writes it, with a zero
				// checksum, to a freshly loaded record, and the next line zeroes the checksum of
				// the copy in memory too.
				UpdateDataId(fulldetails.DataId);
				//set checksum to 0 when the dataid changes..
				_filedata.Checksum = 0ul;
			}
			
			//check whether the hashes match or not
			if (!StringsMatch(_filedata.Hash, fulldetails.Hash))
			{
				if (TransferFinished != null)
					TransferFinished(this, false, TransferFailedReason.FileChanged);
				_message = null;
				ReQueue();
				LogEvent("Exiting because hashes do not match");
				return true;
			}
			
			_changecount = CountContentsChanges(_filedata.ChangeLog);
			
			// Nothing is uploaded without an unprocessed content change; the method returns true
			// without reporting.
			if (_changecount == 0)
			{
				_usersession.LogEvent(this, "Cannot upload a file without a contents change, exiting");
				return true;
			}
			
			// Created before the transfer and set in the outer finally. HardAbort waits on it to
			// know when this thread has left the send loop.
			_resetevent = new ManualResetEvent(false);	
			try
			{
				DetailsRetrieved();
				
				long start = partialDetails.CurrentSize;
				DateTime overallstart = DateTime.Now;
				
				_currentposition = partialDetails.CurrentSize;
				long readend = partialDetails.Size;
				
				_totalsize = partialDetails.Size;
				_size = partialDetails.Size;
				
				// A saved checksum is used only when both it and the server's partial checksum are
				// non-zero; otherwise the CRC restarts. A saved 0 against a non-zero server value
				// gives the start value, which differs, so signatures follow.
				_checksum = (uint)((_filedata.Checksum == 0 || partialDetails.PartialChecksum == 0) ? Crc32Calc.ChecksumStart() : _filedata.Checksum);
				
				// The server already holds bytes whose CRC this client cannot match, so
				// HandleChecksumMismatch sends block signatures instead of data.
				if (_checksum != partialDetails.PartialChecksum && partialDetails.PartialChecksum != 0)
				{
					return HandleChecksumMismatch(partialDetails);
				}
				
				_connectioncount = _usersession.Config.UploadConnections;
				// One connection for each 524,288-byte slice still to send, rounded up and capped
				// by the configured count. With 1,200,000 bytes left, ceil(2.29) is 3, so a
				// configured 4 becomes 3. With nothing left, the minimum of 1 applies.
				_connectioncount = (int)Math.Min(_connectioncount, Math.Ceiling((partialDetails.Size - partialDetails.CurrentSize) / 524288.0));
				if (_connectioncount < 1)
				{
					_connectioncount = 1;
				}
				
				Message detailsMessage = new Message(MessageCode.UploadFileDataV2, partialDetails, new LongWrapper(_connectioncount), new BoolWrapper(true));
				
				if (ProgressChanged != null)
					ProgressChanged(this);
				
				// Opens the data streams for this upload; an empty result means the connection
				// could not be set up.
				_streams = SendAdditionalData(detailsMessage, ReadMode.Write);
				
				if (_streams == null || _streams.Length == 0)
				{
					LogEvent("Returning because stream was null");
					if (TransferFinished != null)
						TransferFinished(this, false, TransferFailedReason.Connection);
					return true;
				}
				
				// One event per stream, created in the signalled state so that waiting on all of
				// them passes for streams that get no slice in a batch.
				ManualResetEvent[] syncevents = new ManualResetEvent[_streams.Length];
				for (int i = 0; i < syncevents.Length; i++)
				{
					syncevents[i] = new ManualResetEvent(true);
				}
				
				UploadStateInfo[] outputs = new UploadStateInfo[_streams.Length];
				
				List<WaitHandle> handles = new List<WaitHandle>();
				
				// Each batch read into this pooled buffer holds one 524,288-byte slice per stream,
				// side by side.
				MemBuffer mb = _synchronisationHandler.Bufferpool.GetNextFreeBuffer();
				bool breakflag = false;
				_startpos = _currentposition;
				_starttime = DateTime.Now;
				long written = _currentposition;
				
				if (ProgressChanged != null)
					ProgressChanged(this);
				_inprocess = true;
				
				LongWrapper state = new LongWrapper(Interlocked.Read(ref _currentposition));
				// Progress timer that fires every 500 ms. Its state holds the last position
				// reported, so calls with an unchanged position are skipped.
				_updatetimer = new Timer(UpdateCallback, state, 500, 500);
												
				try
				{
					using (PartialFileStream readStream = new PartialFileStream(_usersession.MetadataHandler.OpenFile(_filedata, false, false), _partialhashes))
					{
						// Seeks to the resume point, which is the server's CurrentSize.
						readStream.Seek(written, SeekOrigin.Begin);
						while (written < readend && !Aborted)
						{
							// A batch is the stream count × 524,288 bytes, or whatever is left if
							// that is less. Three streams with 1,200,000 bytes left read all
							// 1,200,000.
							int readsize = (int)((readend - written < _streams.Length * 524288) ? readend - written : _streams.Length * 524288);
							
							int readb = readStream.Read(mb.Buffer, 0, readsize);
							
							// Read may return fewer bytes than asked, so reading repeats until the
							// batch is full. Reaching the end of the stream before that throws,
							// and the outer catch logs it.
							while (readb < readsize)
							{
								int tread = readStream.Read(mb.Buffer, readb, readsize - readb);
								if (tread == 0) throw new Exception("Unexpected end of stream");
								readb += tread;
							}
							
							handles.Clear();
							for (int i = 0; i < _streams.Length; i++)
							{
								outputs[i] = null;
								if (written == readend)
									break;
								// Stream i sends the batch bytes starting at i × 524,288. With
								// 1,200,000 bytes and 3 streams the slices are 524,288, 524,288
								// and 151,424, and the loop stops early once written reaches the
								// end.
								int toWrite = (int)((readend - written < 524288) ? readend - written : 524288);
								int offset = i * 524288;
            					
								outputs[i] = new UploadStateInfo(mb, offset, toWrite, _streams[i], syncevents[i]);
								
								// Reset before the write starts. SendCallback sets it again when
								// the whole slice is sent or the write fails.
								syncevents[i].Reset();
								
								//need to chunk the upload so as to prevent socket errors
								int outbytes = (outputs[i].Remaining < TCP_WINDOW_MAX) ? outputs[i].Remaining : TCP_WINDOW_MAX;
								try
								{
									// Only the first chunk is started here; SendCallback chains
									// the rest of the slice.
									IAsyncResult res = outputs[i].Output.BeginWrite(outputs[i].Buffer.Buffer, outputs[i].Offset, outbytes, SendCallback, outputs[i]);
									handles.Add(res.AsyncWaitHandle);
								}
								catch
								{
									// If a write cannot start, its event is set so the wait below
									// cannot hang, and later streams get no slice. The unsent
									// Remaining then ends the loop.
									syncevents[i].Set();
									break;
								}
            					
								// written counts bytes handed to the streams; _currentposition
								// counts bytes whose writes have completed.
								written += toWrite;
							}
							
							WaitHandle[] waith = handles.ToArray();
							// Gives the first chunks 60 seconds to finish; a timeout leaves the
							// loop with the upload incomplete.
							if (waith.Length > 0 && !WaitHandle.WaitAll(waith, 60000, false))
							{
								break;
							}
							
							//wait for all transfers to be complete
							WaitHandle.WaitAll(syncevents);
							
							//see if transfer succeeded
							foreach (UploadStateInfo state2 in outputs)
							{
								if (state2 == null)
									continue;
								
								// A slice with bytes left over means a stream failed or stopped,
								// so the loop ends and the upload stays incomplete.
								if (state2.Remaining > 0)
								{
									breakflag = true;
									break;
								}
							}
							
							if (breakflag)
							{
								break;
							}
							
							//calulate checksum to resume from an exception
							_oldchecksum = _checksum;
							_checksum = Crc32Calc.GetCrcValue(_checksum, 0, mb.Buffer, (uint)readsize);
							
							
							// The pause gates are events that are set while uploads may run; an
							// unset gate means the upload is paused.
							bool paused = (IsBackup) ? !_synchronisationHandler.BackupUploadsPaused.IsSet : !_synchronisationHandler.UploadPaused.IsSet;
							
							// The timer is stopped while paused, so no speed sample covers the
							// idle time.
							if (paused)
								_updatetimer.Change(-1, -1);
							
							//wait till resumed
							if (IsBackup)
							{
								// Blocks here until the matching gate is set. HardAbort sets it so
								// that an abort can get past.
								_synchronisationHandler.BackupUploadsPaused.WaitOne();
							}
							else
							{
								_synchronisationHandler.UploadPaused.WaitOne();
							}
							
							if (paused)
							{
								//reset counters
								_startpos = Interlocked.Read(ref _currentposition);
								_starttime = DateTime.Now;
								state.Value = Interlocked.Read(ref _currentposition);
								_updatetimer.Change(500, 500);
								
								//reset stream counters
								foreach (ThrottledStreamWrapper wrapper in _streams)
									wrapper.ResetCounters();
							}
						}
						readStream.Close();
					}
					
					// The upload counts as complete only when confirmed bytes reach the end.
					// Leaving the loop by abort, timeout or a failed slice leaves this false.
					_uploadcomplete = readend == _currentposition;
					//stop update timer
					_updatetimer.Change(-1, -1); //stop timer
					// One last callback reports the final position before the timer is disposed.
					UpdateCallback(state);
					
					if (ProgressChanged != null)
						ProgressChanged(this);
					
					//update filedata
					_filedata.Checksum = _checksum;
					_usersession.MetadataHandler.SaveFileDataReal(_filedata);

                    //because read from file was using checksum pointer we need to correct this!
                    _checksum = Crc32Calc.GetFinalChecksum(_checksum);
                    _oldchecksum = Crc32Calc.GetFinalChecksum(_oldchecksum);
					
					if (!Aborted)
						ResetAbortFlag();
				}
				finally
				{
					mb.Dispose();
					foreach (ManualResetEvent evt in syncevents)
					{
						evt.Close();
					}
					
					//stop update timer
					_updatetimer.Change(-1, -1); //stop timer
					_updatetimer.Dispose();
					
					// The data connection is closed whether the loop finished or threw.
					CloseDataPort();
				}
				
				_usersession.LogEvent(this, String.Format("Uploaded from {0} To {1} in {2} Seconds", start, _currentposition, (DateTime.Now - overallstart).TotalSeconds));
				
				return false;
			}
			catch (Exception ex)
			{
				// The exception is logged and false is returned, so the queued UploadComplete
				// request still asks the server where the upload stands.
				LogEvent(ex.ToString());
				return false;
			}
			finally
			{
				// Releases any waiting HardAbort and marks the object as no longer uploading.
				_resetevent.Set();
				_resetevent.Close();
				_resetevent = null;
				_inprocess = false;
			}
		}

		/// <summary>
		/// Handles the server's list of blocks to compare. Each entry must lie inside the file. The
		/// listed total, as a percentage of the file size, decides between a partial and a forced
		/// full upload: 2,000,000 of 10,000,000 bytes is 20, which exceeds a MaxChangeAllowed of 15
		/// and forces a full upload. Otherwise one SHA-256 is computed over all listed blocks in
		/// order, and a GetUploadDetailsPartial request sends it with the listed total and the
		/// file's full size and hash.
		/// </summary>
		private bool FileGotHashList(Message msg)
		{
			// Without a rule there is no partial attempt under way, so the list is ignored.
			if (_rule == null)
			{
				return false;
			}
			
			long numberOfBlocks = 0;
			long totalSize = 0;
			
			List<FileHashItem> hashes = new List<FileHashItem>();
			foreach (byte[] b in msg.Data)
			{
				FileHashItem item = new FileHashItem();
				item.Unpack(b);
				// Rejects entries that are negative, too large for an int read, or that run past
				// the end. In a 10,000,000-byte file, Offset 9,500,000 with Size 1,000,000 fails
				// because 9,500,000 > 9,000,000.
				if (item.Offset < 0 || item.Size < 0 || item.Size > int.MaxValue || item.Offset > _filedata.Size - item.Size)
				{
					LogEvent("Hash list item out of range, performing full upload");
					_message = null;
					_forceFullUpload = true;
					return false;
				}
				hashes.Add(item);
				numberOfBlocks++;
				totalSize += item.Size;
			}
			
			double difference = (totalSize / (double)_filedata.Size) * 100;
			if (difference > _rule.MaxChangeAllowed)
			{
				_message = null;
				_forceFullUpload = true;
				return false;
			}
			
			SHA256 hasher = new SHA256Managed();
			
			int count = 1;
			byte[] hash = new byte[0]; 
			using (Stream readStream = _usersession.MetadataHandler.OpenFile(_filedata, false, false))
			{
				try
				{
					foreach (FileHashItem hashitem in hashes)
					{
						readStream.Seek(hashitem.Offset, SeekOrigin.Begin);
						byte[] buff = new byte[hashitem.Size];
						readStream.Read(buff, 0, (int)hashitem.Size);
						// The counter reaches msg.Data.Length on the last entry, which closes the
						// hash and yields the combined value.
						if (count < msg.Data.Length)
						{
							hasher.TransformBlock(buff, 0, buff.Length, buff, 0);
						}
						else
						{
							hasher.TransformFinalBlock(buff, 0, buff.Length);
							hash = hasher.Hash;
						}
						count++;
					}
				}
				finally
				{
					readStream.Close();
				}
			}
			
			_partialhashes = hashes.ToArray();
			
			UploadDetails partialDetails = new UploadDetails(0, 0, 0, "", _filedata.Id, 0, _filedata.Backup);
			// The combined hash is sent as hex with no separators. BitConverter joins upper-case
			// byte pairs with hyphens, and Replace removes the hyphens.
			UploadDetails compareDetails = new UploadDetails(0, 0, totalSize, BitConverter.ToString(hash).Replace("-", ""), _filedata.Id, 0, _filedata.Backup);
			UploadDetails fulldetails = new UploadDetails(0, 0, _filedata.Size, _filedata.Hash, _filedata.Id, 0, _filedata.Backup);
			
			PartialUploadDetails pud = new PartialUploadDetails(partialDetails, compareDetails, fulldetails);
			_message = new Message(MessageCode.GetUploadDetailsPartial, pud);
			
			return false;
		}
		
		/// <summary>
		/// Handles the server's answer to the signatures. The first value is stored as the record's
		/// checksum for the next attempt, and the second is the resume position, which is only
		/// logged. After the usual backup checks, the object requeues with its request cleared, so
		/// Message builds a new request from the updated record.
		/// </summary>
		private bool SignatureResult(Message msg)
		{
			LongWrapper laststate = new LongWrapper(msg.Data[0]);
			LongWrapper resume = new LongWrapper(msg.Data[1]);
			
			_filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
			if(_filedata == null || _filedata.Deleted)
			{
				if (TransferFinished != null)
					TransferFinished(this, false, TransferFailedReason.FileDeleted);
				
				LogEvent("Exiting because the filedata is null");
				return true;
			}
			
			// Stored as the raw CRC state. The next upload starts its running checksum from this
			// value when the server's partial checksum is non-zero.
			_filedata.Checksum = (ulong)laststate.Value;
			_usersession.MetadataHandler.SaveFileData(_filedata);
			
			LogEvent("Checksums received, will resume from {0}", resume.Value);
			
			if (_filedata.Backup)
			{
				if (!_usersession.MetadataHandler.CheckBackupFileExists(_filedata))
				{
					// Add to skipped file manager
					_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.FileNotFound);
					Fail(TransferFailedReason.FileDeleted);
					return true;
				}
				
				if (!_usersession.MetadataHandler.CheckBackupFileDetails(_filedata))
				{
					// Add to skipped file manager
					_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.Changing);

					LogEvent("Backup item has changed. requeuing hash for ID {0}", _filedata.Id);
					_filedata.Hash = null;
					_usersession.MetadataHandler.SaveFileData(_filedata);
								
					SyncObject fileChangeObject = new FileContentsChangeObject(_usersession, _filedata.Id, _filedata.Path);
					Transmit(new SyncItem(fileChangeObject));
					
					Fail(TransferFailedReason.FileChanged);
					return true;
				}
			}
			
			_uploadcomplete = false;
			
			//requeue..
			HardAborted = true;
			_message = null;
			
			return true;
		}
		
		
		/// <summary>
		/// Reads the first CurrentSize bytes of the local file, the part the server says it holds,
		/// while keeping a running CRC32. At each block boundary and at the end it records a
		/// checksum and offset pair, then sends all pairs as SendSignatures. The server answers
		/// with SignatureResult.
		/// </summary>
		private bool HandleChecksumMismatch(UploadDetails details)
		{
			long start = details.CurrentSize;
			
			_filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
			
			if (_filedata == null || _filedata.Deleted)
			{
				if (TransferFinished != null)
					TransferFinished(this, false, TransferFailedReason.FileDeleted);
				
				LogEvent("Exiting because the filedata is null");
				return true;
			}
			ResetTimeouts(0);
			
			MemBuffer mb = _synchronisationHandler.Bufferpool.GetNextFreeBuffer();
			// The block size is 1% of the held bytes, but never less than one buffer, and is
			// rounded down to whole buffers so that boundaries fall on read boundaries. With a
			// 1,048,576-byte buffer and 250,000,000 held bytes, 2,500,000 rounds down to
			// 2,097,152.
			long blocksize = Math.Max(mb.Buffer.Length, start / 100);
			
			if (blocksize % mb.Buffer.Length != 0)
			{
				int blocks = (int)(blocksize / mb.Buffer.Length);
				blocksize = blocks * mb.Buffer.Length;
			}
			
			LogEvent("Checksum does not match, generating signatures");
			
			SignaturePairs pairs = new SignaturePairs(blocksize);
			
			long read = 0;
			uint checksum = Crc32Calc.ChecksumStart();
			
			try
			{
			using (Stream readStream = _usersession.MetadataHandler.OpenFile(_filedata, false, false))
			{
				while (read < start && !Aborted)
				{
					int readsize = (int)((start - read < mb.Buffer.Length) ? start - read : mb.Buffer.Length);
					int readb = readStream.Read(mb.Buffer, 0, readsize);
					// A file shorter than the held size ends the loop early, without a closing
					// pair at that size.
					if (readb == 0)
						break;
					checksum = Crc32Calc.GetCrcValue(checksum, 0, mb.Buffer, (uint)readb);
					read += readb;
					if (read == start || read % blocksize == 0)
					{
						pairs.UpdateBlocks(checksum, read);
					}
				}
				readStream.Close();
			}
			}
			finally
			{
				mb.Dispose();
			}
			// An abort during the read ends the method without sending anything.
			if (Aborted)
			{
				return true;
			}
			LogEvent("Sending signatures to server");
			_message = new Message(MessageCode.SendSignatures, details, pairs);
			return false;
		}
		
		/// <summary>
		/// Handles the server's reply to a finalize request in three ways. An aborted transfer is
		/// reported with AbortReason and its request cleared for a rebuild. A retry or an
		/// incomplete upload is requeued through HardAborted. A complete upload reports success,
		/// checks the server's copy, removes the uploaded content changes, and may queue a
		/// thumbnail and clear the cached local copy.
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
				
				//refresh as it might have been been updated between the message being created and finalised 
				_filedata = _usersession.MetadataHandler.LoadFileData(_filedata.Id);
				if (_filedata == null || _filedata.Deleted)
				{
					if (TransferFinished != null)
						TransferFinished(this, false, TransferFailedReason.FileDeleted);
					return true;
				}
				
				if (TransferFinished != null)
					TransferFinished(this, false, AbortReason);

				if (_filedata.Backup)
				{
					if (!_usersession.MetadataHandler.CheckBackupFileExists(_filedata))
					{
						// Add to skipped file manager
						_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.FileNotFound);
						Fail(TransferFailedReason.FileDeleted);
						return true;
					}
					
					if (!_usersession.MetadataHandler.CheckBackupFileDetails(_filedata))
					{
						// Add to skipped file manager
						_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.Changing);

						LogEvent("Backup item has changed. requeuing hash for ID {0}", _filedata.Id);
						_filedata.Hash = null;
						_usersession.MetadataHandler.SaveFileData(_filedata);
									
						SyncObject fileChangeObject = new FileContentsChangeObject(_usersession, _filedata.Id, _filedata.Path);
						Transmit(new SyncItem(fileChangeObject));
						
						Fail(TransferFailedReason.FileChanged);
						return true;
					}
				}

				_message = null;
				LogEvent("Exiting after resetting message");
				return true;
			}
			
			// UploadComplete sets _retry when a backup file changed mid-upload; either way the
			// data must be uploaded again.
			if (_retry || !_uploadcomplete)
			{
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
						// Add to skipped file manager
						_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.FileNotFound);
						Fail(TransferFailedReason.FileDeleted);
						return true;
					}
					if (!_usersession.MetadataHandler.CheckBackupFileDetails(_filedata))
					{
						// Add to skipped file manager
						_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.Changing);

						LogEvent("Backup item has changed. requeuing hash for ID {0}", _filedata.Id);
						_filedata.Hash = null;
						_usersession.MetadataHandler.SaveFileData(_filedata);
									
						SyncObject fileChangeObject = new FileContentsChangeObject(_usersession, _filedata.Id, _filedata.Path);
						Transmit(new SyncItem(fileChangeObject));
						
						Fail(TransferFailedReason.FileChanged);
						return true;
					}
				}
				
				_message = null;
				_retry = false;
				HardAborted = true;
				return true;
			}
			
			if (_uploadcomplete)
			{
				if (TransferFinished != null)
					TransferFinished(this, true, TransferFailedReason.None);
				
				// Fetches the server's record after a successful upload; a missing or unexpected
				// reply requeues instead of finishing.
				Message serverInfo = GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(_filedata.Id, _filedata.Backup)));
				
				if (serverInfo == null)
				{
					LogEvent("Unable to get file info from server, requeuing");
					HardAborted = true;
					return true;
				}
				
				if (serverInfo.Code != MessageCode.FileDetails)
				{
					LogEvent("Unexpected return code {0}", serverInfo.Code);
					HardAborted = true;
					return true;
				}
				
				File serverData = new File(serverInfo.Data[0]);
				// A DeletedDate other than MinValue queues a delete of the local copy; the change
				// log is still updated below.
				if (serverData.DeletedDate != DateTime.MinValue)
				{
					//file has been deleted on server
					LogEvent("File was deleted on the server");
					Transmit(new SyncItem(new DownSyncFileDeleteObject(_usersession, new FileId(serverData.Id, serverData.Backup))), true);
				}
				
				UpdateChangeLog(_changecount); //reflect the upload in the changelog
				
				_completed = true;
				
				if (_filedata.Backup)
				{
					// Add to skipped file manager
					_usersession.MetadataHandler.SkippedFileManager.RegisterSuccess(_filedata.Id, BackupSkipType.Upload);
				}
				
				// Reloaded by the id in the server's upload details, because UpdateChangeLog saved
				// its own copy of the record.
				_filedata = _usersession.MetadataHandler.LoadFileData(_uploaddetails.FileId);
                if (_filedata != null && !_filedata.Deleted && _uploaddetails.NeedsThumbnail)
				{
					//perform thumbnail upload
					if(_filedata.DataId == 0)
					{
						LogEvent("Exiting because DataId == 0");
						return true;
					}
					byte[] thumbData = _usersession.MetadataHandler.GetThumbnail(_filedata);
					if (thumbData != null)
					{
						ThumbnailData data = new ThumbnailData(_uploaddetails.DataId, thumbData, null, null);
						// The thumbnail request becomes the next message, and its ThumbnailSet
						// reply ends the exchange.
						_message = new Message(MessageCode.SetThumbnail, data);
						
						// The local copy is cleared after upload when the file is kept online
						// only, or when the handler says the upload should be cleared.
						if (_filedata.DownloadPref == DownloadPreference.KeepOnline || _synchronisationHandler.ShouldClearUpload(_filedata, _size))
						{
							ClearCachedFile();
						}
						
						return false;
					}
				}

				if (_filedata != null)
				{
					if (_filedata.DownloadPref == DownloadPreference.KeepOnline || _synchronisationHandler.ShouldClearUpload(_filedata, _size))
					{
						ClearCachedFile();
					}
				}
				return true;
				
			}

			
			// This is reached only when none of the cases above has returned.
			if (TransferFinished != null)
				TransferFinished(this, false, TransferFailedReason.Unknown);
			LogEvent("Exiting from bottom of DataFinalized");
			return true;
		}
		
		/// <summary>
		/// Compares the server's record of the received data with this upload's checksum, then asks
		/// the server to finalize. The optional second value marks a compare-only partial upload,
		/// whose finalize packet also carries _pud and the block list. A backup file that changed
		/// since the upload finalizes as incomplete and sets _retry; a checksum mismatch on a full
		/// upload starts the signature exchange instead.
		/// </summary>
		private bool UploadComplete(Message msg)
		{
			_uploaddetails = new UploadDetails(msg.Data[0]);
			
			bool onlyCompare = false;
			bool upToDate = false;
			if (msg.Data.Length > 1)
			{
				onlyCompare = new BoolWrapper(msg.Data[1]).Value;
			}

			if (_filedata.Backup)
			{
				if (!_usersession.MetadataHandler.CheckBackupFileDetails(_filedata))
				{
					// Add to skipped file manager
					_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.Changing);
					
					_retry = true;
					_uploadcomplete = false;
					
					// Both completion flags are false here, and _retry makes DataFinalized requeue
					// once the server confirms.
					DataFinalizer fin = new DataFinalizer(_uploaddetails.DataId, false, false, _filedata.Id, _filedata.Backup);
					if (!onlyCompare)
					{
						_message = new Message(MessageCode.FinalizeFileData, fin);
					}
					else
					{
						List<ITransmittable> packetlist = new List<ITransmittable>();
						packetlist.Add(fin);
						packetlist.Add(_pud);
						packetlist.AddRange(_partialhashes);
						_message = new Message(MessageCode.FinalizePartialFileData, packetlist.ToArray());
					}
					return false;
				}
			}
			
			// Either the finalized CRC after the last batch or the one before it is accepted. A
			// match stores the server's partial checksum in the record and marks the data as up to
			// date.
			if (_uploaddetails.Checksum == _checksum || _uploaddetails.Checksum == _oldchecksum)
			{
				//reset the file checksum on the clientside
				GardaliaFileData filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
				if (filedata != null && !filedata.Deleted)
				{
					filedata.Checksum = (ulong)_uploaddetails.PartialChecksum;
					_usersession.MetadataHandler.SaveFileData(filedata);	
				}
				//update the already updated status
				upToDate = true;
			}
			else if(!onlyCompare)
			{
				// A full upload that disagrees goes back through signatures; a compare-only upload
				// is finalized with upToDate false.
				return HandleChecksumMismatch(_uploaddetails);
			}
				
			DataFinalizer df = new DataFinalizer(_uploaddetails.DataId, _uploadcomplete, upToDate, _filedata.Id, _filedata.Backup);
			if (!onlyCompare)
			{
				_message = new Message(MessageCode.FinalizeFileData, df);
			}
			else
			{
				List<ITransmittable> packetlist = new List<ITransmittable>();
				packetlist.Add(df);
				packetlist.Add(_pud);
				packetlist.AddRange(_partialhashes);
				_message = new Message(MessageCode.FinalizePartialFileData, packetlist.ToArray());
			}

			return false;		
		}
		
		/// <summary>
		/// Runs a full upload once the server has returned its upload details. The record is
		/// reloaded and checked against the server's data id, hash and size, and the server file's
		/// row version is taken when it is sent. The bytes from the server's CurrentSize up to Size
		/// are then sent over several streams, with UploadComplete queued as the follow-up. The
		/// send loop works as in PartialUploadDetails, but reads the plain file and bounds the wait
		/// for all slices with TIMEOUT.
		/// </summary>
		private bool UploadDetails(Message msg)
		{
			_isPartial = false;
			if (TransferStarted != null)
				TransferStarted(this);
			
			_completed = false;
			UploadDetails details = new UploadDetails(msg.Data[0]);
			
			_message = new Message(MessageCode.UploadComplete);
			
			_filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
			
			if (!_usersession.MetadataHandler.ShouldTransfer(_filedata))
			{
				return false;
			}
			
			//possible fix for the size mismatch error, use the dataid from the file server first
			if (_filedata.DataId != details.DataId)
			{
				UpdateDataId(details.DataId);
				//set checksum to 0 when the dataid changes..
				_filedata.Checksum = 0ul;
			}
			
			//check whether the hashes match or not
			if (!StringsMatch(_filedata.Hash, details.Hash))
			{
				if (_filedata.Backup)
				{
					// Add to skipped file manager
					_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.Changing);
				}
				if (TransferFinished != null)
					TransferFinished(this, false, TransferFailedReason.FileChanged);
				_message = null;
				ReQueue();
				LogEvent("Exiting because hashes do not match");
				return true;
			}
			
			if (_filedata.Backup)
			{
				if (!_usersession.MetadataHandler.CheckBackupFileExists(_filedata))
				{
					// Add to skipped file manager
					_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.FileNotFound);
					Fail(TransferFailedReason.FileDeleted);
					return true;
				}
				
				if (!_usersession.MetadataHandler.CheckBackupFileDetails(_filedata))
				{
					// Add to skipped file manager
					_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.Changing);

					LogEvent("Backup item has changed. requeuing hash for ID {0}", _filedata.Id);
					_filedata.Hash = null;
					_usersession.MetadataHandler.SaveFileData(_filedata);
								
					SyncObject fileChangeObject = new FileContentsChangeObject(_usersession, _filedata.Id, _filedata.Path);
					Transmit(new SyncItem(fileChangeObject));
					
					Fail(TransferFailedReason.FileChanged);
					return true;
				}
			}
			else if (_usersession.MetadataHandler.GetFileSize(_filedata, true) != details.Size)
			{
				if (TransferFinished != null)
					TransferFinished(this, false, TransferFailedReason.FileChanged);
				_message = null;
				ReQueue();
				LogEvent("Exiting because sizes do not match");
				return true;
			}
			
			if (msg.Data.Length > 1)
			{
				File serverFile = new File(msg.Data[1]);
				// The server's row version is copied and saved at once.
				_filedata.RowVersion = (byte[])serverFile.RowVersion.Clone();
				_usersession.MetadataHandler.SaveFileDataReal(_filedata);
			}
			
			_changecount = CountContentsChanges(_filedata.ChangeLog);
			
			if (_changecount == 0)
			{
				_usersession.LogEvent(this, "Cannot upload a file without a contents change, exiting");
				return true;
			}
			
			_resetevent = new ManualResetEvent(false);	
			try
			{
				DetailsRetrieved();
				
				long start = details.CurrentSize;
				DateTime overallstart = DateTime.Now;
				
				_currentposition = details.CurrentSize;
				
				_totalsize = details.Size;
				_size = details.Size;
				
				// With CurrentSize 0 and a partial checksum of 0, the upload starts from byte 0
				// with a fresh CRC.
				_checksum = (uint)((_filedata.Checksum == 0 || details.PartialChecksum == 0) ? Crc32Calc.ChecksumStart() : _filedata.Checksum);
				
				if (_checksum != details.PartialChecksum && details.PartialChecksum != 0)
				{
					return HandleChecksumMismatch(details);
				}
				
				_connectioncount = _usersession.Config.UploadConnections;
				// A 10,000,000-byte upload resumed at 9,000,000 leaves 1,000,000 bytes, and
				// ceil(1.91) gives 2 connections.
				_connectioncount = (int)Math.Min(_connectioncount, Math.Ceiling((details.Size - details.CurrentSize) / 524288.0));
				if (_connectioncount < 1)
				{
					_connectioncount = 1;
				}
				Message detailsMessage = new Message(MessageCode.UploadFileDataV2, details, new LongWrapper(_connectioncount), new BoolWrapper(false));
				
				if (ProgressChanged != null)
					ProgressChanged(this);
				
				_streams = SendAdditionalData(detailsMessage, ReadMode.Write);
				
				if (_streams == null || _streams.Length == 0)
				{
					LogEvent("Returning because stream was null");
					if (TransferFinished != null)
						TransferFinished(this, false, TransferFailedReason.Connection);
					return true;
				}
				
				ManualResetEvent[] syncevents = new ManualResetEvent[_streams.Length];
				for (int i = 0; i < syncevents.Length; i++)
				{
					syncevents[i] = new ManualResetEvent(true);
				}
				
				UploadStateInfo[] outputs = new UploadStateInfo[_streams.Length];
				
				List<WaitHandle> handles = new List<WaitHandle>();
				
				MemBuffer mb = _synchronisationHandler.Bufferpool.GetNextFreeBuffer();
				bool breakflag = false;
				_startpos = _currentposition;
				_starttime = DateTime.Now;
				long written = _currentposition;
				
				if (ProgressChanged != null)
					ProgressChanged(this);
				_inprocess = true;
				
				LongWrapper state = new LongWrapper(Interlocked.Read(ref _currentposition));
				_updatetimer = new Timer(UpdateCallback, state, 500, 500);
				
				try
				{
					using (Stream readStream = _usersession.MetadataHandler.OpenFile(_filedata, false, false))
					{
						readStream.Seek(written, SeekOrigin.Begin);
						while (written < _totalsize && !Aborted)
						{
							// Two streams with 1,000,000 bytes left read everything; two streams
							// with 5,000,000 bytes left read 1,048,576.
							int readsize = (int)((_totalsize - written < _streams.Length * 524288) ? _totalsize - written : _streams.Length * 524288);
							int readb = readStream.Read(mb.Buffer, 0, readsize);
							while (readb < readsize)
							{
								int tread = readStream.Read(mb.Buffer, readb, readsize - readb);
								if (tread == 0) throw new Exception("Unexpected end of stream");
								readb += tread;
							}
							
							handles.Clear();
							for (int i = 0; i < _streams.Length; i++)
							{
								outputs[i] = null;
								if (written == _totalsize)
									break;
								int toWrite = (int)((_totalsize - written < 524288) ? _totalsize - written : 524288);
								int offset = i * 524288;
								
								outputs[i] = new UploadStateInfo(mb, offset, toWrite, _streams[i], syncevents[i]);
								
								syncevents[i].Reset();
								
								//need to chunk the upload so as to prevent socket errors
								int outbytes = (outputs[i].Remaining < TCP_WINDOW_MAX) ? outputs[i].Remaining : TCP_WINDOW_MAX;
								try
								{
									IAsyncResult res = outputs[i].Output.BeginWrite(outputs[i].Buffer.Buffer, outputs[i].Offset, outbytes, SendCallback, outputs[i]);
									handles.Add(res.AsyncWaitHandle);
								}
								catch
								{
									syncevents[i].Set();
									break;
								}
								
								written += toWrite;
							}
							
							WaitHandle[] waith = handles.ToArray();
							if (waith.Length > 0 && !WaitHandle.WaitAll(waith, 60000, false))
							{
								break;
							}
							
							// Every slice must finish within TIMEOUT; otherwise an exception is
							// thrown, the outer catch logs it and the method returns false.
							if (!WaitHandle.WaitAll(syncevents, TIMEOUT))
							{
								throw new Exception("Unable to transfer data with 3mins!");
							}
							
							//see if transfer succeeded
							foreach (UploadStateInfo state2 in outputs)
							{
								if (state2 == null)
									continue;
								
								if (state2.Remaining > 0)
								{
									breakflag = true;
									break;
								}
							}
								
							if (breakflag)
							{
								break;
							}
							
							//calulate checksum to resume from an exception
							_oldchecksum = _checksum;
							_checksum = Crc32Calc.GetCrcValue(_checksum, 0, mb.Buffer, (uint)readsize);
							
							bool paused = (IsBackup) ? !_synchronisationHandler.BackupUploadsPaused.IsSet : !_synchronisationHandler.UploadPaused.IsSet;
							
							if (paused)
								_updatetimer.Change(-1, -1); //stop timer
							
							//wait till resumed
							if (IsBackup)
							{
								_synchronisationHandler.BackupUploadsPaused.WaitOne();
							}
							else
							{
								_synchronisationHandler.UploadPaused.WaitOne();
							}
							
							if (paused)
							{
								//reset counters
								_startpos = Interlocked.Read(ref _currentposition);
								_starttime = DateTime.Now;
								state.Value = Interlocked.Read(ref _currentposition);
								_updatetimer.Change(500, 500);
								
								//reset stream counters
								foreach (ThrottledStreamWrapper wrapper in _streams)
									wrapper.ResetCounters();
							}
						}
						readStream.Close();
					}
					_uploadcomplete = _totalsize == _currentposition;
					//stop update timer
					_updatetimer.Change(-1, -1); //stop timer
					UpdateCallback(state);
					
					if (ProgressChanged != null)
						ProgressChanged(this);
					
					//update filedata
					_filedata.Checksum = _checksum;
					_usersession.MetadataHandler.SaveFileDataReal(_filedata);

                    //because read from file was using checksum pointer we need to correct this!
                    _checksum = Crc32Calc.GetFinalChecksum(_checksum);
                    _oldchecksum = Crc32Calc.GetFinalChecksum(_oldchecksum);
					
					if (!Aborted)
						ResetAbortFlag();
				}
				finally
				{
					mb.Dispose();
					foreach (ManualResetEvent evt in syncevents)
					{
						evt.Close();
					}
					//stop update timer
					_updatetimer.Change(-1, -1); //stop timer
					_updatetimer.Dispose();
					
					CloseDataPort();
				}
				
				_usersession.LogEvent(this, String.Format("Uploaded from {0} To {1} in {2} Seconds", start, _currentposition, (DateTime.Now - overallstart).TotalSeconds));
				
				return false;
			}
			catch (Exception ex)
			{
				LogEvent(ex.ToString());
				return false;
			}
			finally
			{
				_resetevent.Set();
				_resetevent.Close();
				_resetevent = null;
				_inprocess = false;
			}
		}
		
		/// <summary>
		/// Handles the server's report that the file is deleted. If the local record is gone too,
		/// the transfer ends as FileDeleted. Otherwise a local delete job is queued, this upload is
		/// requeued with a rebuilt request, and FileChanged is reported.
		/// </summary>
		private bool FileDeleted()
		{	
			GardaliaFileData data = _usersession.MetadataHandler.LoadFileData(_fileid);
			if (data == null || data.Deleted)
			{
				if (TransferFinished != null)
					TransferFinished(this, false, TransferFailedReason.FileDeleted);
				
				LogEvent("Local file has been deleted, exiting");
			}
			else
			{
				if (TransferFinished != null)
					TransferFinished(this, false, TransferFailedReason.FileChanged);
				
				LogEvent("Queuing DownSyncDelete to resolve this");
				Transmit(new SyncItem(new DownSyncFileDeleteObject(_usersession, new FileId(_fileid, data.Backup))), false);
				_message = null;
				ReQueue();
			}
			
			return true;
		}
		
		/// <summary>
		/// Handles the server holding different data than this upload expected. If the record is
		/// gone or its data id already matches the server, FileDeleted is reported, but an
		/// unfinished server upload with the same hash restarts with a rebuilt request. Otherwise a
		/// content conflict is raised between the local file and a copy of it carrying the server's
		/// data id.
		/// </summary>
		private bool DataChanged(Message msg)
		{
			UploadDetails officialdetails = new UploadDetails(msg.Data[0]);
			_filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
			
			if(_filedata == null || _filedata.Deleted || _filedata.DataId == officialdetails.DataId)
			{
				if (TransferFinished != null)
					TransferFinished(this, false, TransferFailedReason.FileDeleted);
				
				//resplve issue where some edit didnt update dataid
				if (officialdetails.CurrentSize != officialdetails.Size && _filedata != null && _filedata.Hash == officialdetails.Hash)
				{
					LogEvent("Resetting upload message and retrying");
					_message = null;
					return false;
				}
				
				LogEvent("Exiting because file is deleted or already uploaded");
				return true;
			}
			
			if (TransferFinished != null)
				TransferFinished(this, false, TransferFailedReason.FileChanged);
			
			File df = BuildFileItem(_filedata);
			df.DataId = officialdetails.DataId;
			AddConflict(new ConflictFile(_filedata), new ConflictFile(df, _filedata.Path), ConflictType.Content, _filedata.ChangeLog);
			LogEvent("Exiting from bottom of DataChanged");
			return true;
		}
		
		/// <summary>
		/// The server already has this content, so no bytes are sent. The record takes the server's
		/// data id and row version, drops its content changes when the hashes match ignoring case
		/// and no abort is pending, resets its checksum, and may clear the cached copy. Success is
		/// reported even when the record is gone; an abort only clears the request.
		/// </summary>
		private bool DataExists(Message msg)
		{
			DetailsRetrieved();
			UploadDetails details = new UploadDetails(msg.Data[0]);
			File tmpfile = msg.Data.Length > 1 ? new File(msg.Data[1]) : null;
			
			_filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
			_totalsize = details.Size;
			
			if (_filedata != null && !_filedata.Deleted)
			{
				_filedata.DataId = details.DataId;
				if (!Aborted)
				{
					if (_filedata.Hash != null && _filedata.Hash.Equals(details.Hash, StringComparison.OrdinalIgnoreCase))
					{
						//remove known content changes
						_filedata.RemoveAllChangeTypes(ChangeType.Contents);
					}
				}
				if (tmpfile != null)
				{
					_filedata.RowVersion = (byte[])tmpfile.RowVersion.Clone();
				}
				//reset checksum to 0 when dataid changes
				_filedata.Checksum = 0;
				_usersession.MetadataHandler.SaveFileDataReal(_filedata);
				_usersession.MetadataHandler.ShowFileAsChanged(_filedata);
				
				_completed = true;
				
				if (_filedata.Backup)
				{
					// Add to skipped file manager
					_usersession.MetadataHandler.SkippedFileManager.RegisterSuccess(_filedata.Id, BackupSkipType.Upload);
				}
				
				if (_filedata.DownloadPref == DownloadPreference.KeepOnline || _synchronisationHandler.ShouldClearUpload(_filedata, _size))
				{
					ClearCachedFile();
				}
			}
			
			if (ProgressChanged != null)
				ProgressChanged(this);
			
			if (TransferFinished != null)
				TransferFinished(this, true, TransferFailedReason.None);
			
			if (Aborted)
			{
				_message = null;
			}
			
			LogEvent("Exiting because data exists");
			return true;
		}			
		
		/// <summary>
		/// Handles the server asking for a retry. Unless aborted, the data stream is closed, the
		/// record reloaded and its checksum zeroed, and backup files are checked and recorded as an
		/// upload error. The object then requeues with a rebuilt request.
		/// </summary>
		private bool Retry()
		{
			if(Aborted)
			{
				if (TransferFinished != null)
					TransferFinished(this, false, AbortReason);

				LogEvent("Exiting retry because state is aborted");
				return true;
			}
			
			GetAdditionalData(new Message(MessageCode.CloseStream));
			
			_filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
			
			if (_filedata == null || _filedata.Deleted)
			{
				if (TransferFinished != null)
					TransferFinished(this, false, TransferFailedReason.FileDeleted);
				
				LogEvent("Exiting because _filedata is null or the file is deleted");
				return true;
			}
			
			if (!_usersession.MetadataHandler.ShouldTransfer(_filedata))
			{
				if (TransferFinished != null)
					TransferFinished(this, false, TransferFailedReason.None);
				
				return true;
			}
			
			//set the checksum to 0 otherwise DataChanged will be sent
			_filedata.Checksum = 0;
			_usersession.MetadataHandler.SaveFileData(_filedata);

			if (_filedata.Backup)
			{
				if (!_usersession.MetadataHandler.CheckBackupFileExists(_filedata))
				{
					// Add to skipped file manager
					_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.FileNotFound);
					Fail(TransferFailedReason.FileDeleted);
					return true;
				}
				
				if (!_usersession.MetadataHandler.CheckBackupFileDetails(_filedata))
				{
					// Add to skipped file manager
					_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.Changing);

					LogEvent("Backup item has changed. requeuing hash for ID {0}", _filedata.Id);
					_filedata.Hash = null;
					_usersession.MetadataHandler.SaveFileData(_filedata);
								
					SyncObject fileChangeObject = new FileContentsChangeObject(_usersession, _filedata.Id, _filedata.Path);
					Transmit(new SyncItem(fileChangeObject));

					Fail(TransferFailedReason.FileChanged);
					return true;
				}

				// Add to skipped file manager
				_usersession.MetadataHandler.SkippedFileManager.RegisterFailure(_filedata.Id, _filedata.Size, BackupSkipType.Upload, BackupSkippedFileReason.UploadError);
			}
			
			_uploadcomplete = false;
			
			//requeue..
			HardAborted = true;
			_message = null;
			return true;
		}
		
		/// <summary>
		/// Writes the server's data id and a zero checksum to a freshly loaded record, not to
		/// _filedata.
		/// </summary>
		private void UpdateDataId(long dataid)
		{
			GardaliaFileData filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
			if (filedata != null)
			{
				filedata.DataId = dataid;
				filedata.Checksum = 0ul;
				_usersession.MetadataHandler.SaveFileDataReal(filedata);
			}
		}
		
		/// <summary>
		/// Called after a confirmed upload. It removes the counted content changes from a freshly
		/// loaded record, zeroes the checksum since no resume is needed, saves, and refreshes the
		/// file's display state.
		/// </summary>
		private void UpdateChangeLog(int changecount)
		{
			GardaliaFileData filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
			if (filedata != null && !filedata.Deleted)
			{
				filedata.Checksum = 0;
				filedata.RemoveChanges(ChangeType.Contents, changecount);
				
				_usersession.MetadataHandler.SaveFileDataReal(filedata);
				
				_usersession.MetadataHandler.ShowFileAsChanged(filedata);
			}
		}
		
		/// <summary>
		/// Counts unprocessed content changes. A log with two unprocessed content changes, one
		/// processed content change and one change of another type gives 2.
		/// </summary>
		private int CountContentsChanges(Change[] changes)
		{
			int i = 0;
			if (_filedata == null) return i;
			
			foreach (Change c in changes)
			{
				if (c.Type == ChangeType.Contents && !c.Processed)
				{
					i++;
				}
			}
			return i;
		}
		
		/// <summary>
		/// Frees the local copy of an uploaded file. Backup files and files with pending content
		/// changes are left alone. Otherwise other transfers of the file are aborted, the file is
		/// cleared, and the record is marked online with no hash or data id.
		/// </summary>
		private void ClearCachedFile()
		{
			if (_filedata.Backup || _filedata.ChangeLogContains(ChangeType.Contents))
				return;
			_usersession.SynchronisationHandler.AbortTransfer(_filedata.Id, null, false);

			LogEvent("Filedata is marked as online, setting file length to 0");
			_usersession.MetadataHandler.ClearFile(_filedata);
			bool wasonline = _filedata.Online;
			_filedata.Online = true;
			_filedata.Downloading = false;
			_filedata.Hash = null;
			_filedata.DataId = 0;
			_usersession.MetadataHandler.SaveFileDataReal(_filedata);
			// Shows the file as newly online only if it was not online before; otherwise it is
			// shown as changed.
			if (!wasonline)
				_usersession.MetadataHandler.ShowFileAsOnline(_filedata);
			else
				_usersession.MetadataHandler.ShowFileAsChanged(_filedata);
		}

		/// <summary>
		/// A transfer is partial only when the server sent partial details, a rule exists and no
		/// full upload was forced.
		/// </summary>
		public bool IsPartialTransfer
		{
			get
			{
				return (_isPartial && _rule != null && !_forceFullUpload);
			}
		}
		
		public bool InProcess
		{
			get { return _inprocess; }
		}
		
		/// <summary>
		/// 3,000,000 of 12,000,000 bytes gives 25; results are clamped to the range 0–100.
		/// </summary>
		public int PercentComplete
		{
			get
			{
				if (_completed) return 100;
				int pc = (int)(((double)_currentposition / (double)_totalsize) * 100);
				if (pc < 0)
				{
					return 0;
				}
				else
				{
					return (pc > 100) ? 100 : pc;
				}
			}
		}
		
		/// <summary>
		/// Average of the samples in use, skipping -1 slots. It is 0 before any sample or while the
		/// matching pause gate is closed. Samples of 400,000 and 600,000 with the rest unused give
		/// 500,000.
		/// </summary>
		public long CurrentBps
		{
			get
			{
				if (rollingBps.Length == 0)
					return 0;
				
				bool paused = (IsBackup) ? !_synchronisationHandler.BackupUploadsPaused.IsSet : !_synchronisationHandler.UploadPaused.IsSet;
				
				if (paused)
					return 0;
				
				long sum = 0;
				short count = 0;
				for (short i = 0; i < ROLLINGBPSSIZE; i++)
				{
					if (rollingBps[i] >= 0)
					{
						sum += rollingBps[i];
						count++;
					}
				}
				long bps = count == 0 ? 0 : sum / count;
				return bps < 0 ? 0 : bps;
			}
		}
		
		/// <summary>
		/// End of the current upload, taken from the local size while hashing and from the server's
		/// details during transfer.
		/// </summary>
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
			get{ return _size; }
		}
		
		#region Aborts
		
		/// <summary>
		/// Either kind of abort stops the send loop between batches.
		/// </summary>
		public bool Aborted
		{
			get { return (HardAborted || SoftAborted); }
		}
		
		public bool HardAborted { get; private set; }
		
		public bool SoftAborted { get; private set; }
		
		/// <summary>
		/// Before the record is loaded, this returns the path chosen in the constructor.
		/// </summary>
		public string Path
		{
			get { return _filedata == null ? _path : (_filedata.Backup ? _filedata.FullDataPath : _filedata.Path); }
		}

		
		/// <summary>
		/// Aborts and waits for a running upload to leave the send loop.
		/// </summary>
		public void HardAbort(bool fromFilesystem)
		{
			HardAbort(true, fromFilesystem);
		}
		
		/// <summary>
		/// Marks the object hard-aborted only once; later calls return at once. With wait set and
		/// an upload running, it opens the pause gate so the send loop is not stuck, waits up to 30
		/// seconds for the upload to release _resetevent, then closes the gate again if it had
		/// opened it. A disposed event means the upload has already finished.
		/// </summary>
		public void HardAbort(bool wait, bool fromFilesystem)
		{
			if (HardAborted)
				return;
			
			LogEvent("Aborting and waiting");
			AbortReason = fromFilesystem ? TransferFailedReason.AbortFile : TransferFailedReason.AbortOther;
			
			HardAborted = true;
			ResetSendCount();
			
			if (!wait)
				return;
			
			try
			{
				//unpause transfer
				if (_resetevent != null)
				{
					bool ispaused = false;
					
					if (IsBackup)
					{
						if (!_synchronisationHandler.BackupUploadsPaused.IsSet)
						{
							ispaused = true;
							_synchronisationHandler.BackupUploadsPaused.Set();
							Thread.Sleep(0);
						}
					}
					else if (!_synchronisationHandler.UploadPaused.IsSet)
					{
						ispaused = true;
						_synchronisationHandler.UploadPaused.Set();
						Thread.Sleep(0);
					}
					
					//wait till thread has finished to continue
					ManualResetEvent resetevent = _resetevent;
					try
					{
						if (resetevent != null && !resetevent.WaitOne(30000, false))
							throw new Exception("Failed to abort after 30 seconds");
					}
					catch (ObjectDisposedException)
					{
						// The upload thread has already left and closed the event.
					}
					
                    if (ispaused && IsBackup)
                    {
						_synchronisationHandler.BackupUploadsPaused.Reset();
                    }
                    else if (ispaused)
                    {
						_synchronisationHandler.UploadPaused.Reset();
                    }
				}
			}
			catch (ObjectDisposedException)
			{
				//ignore
			}
		}
		
		/// <summary>
		/// Marks a soft abort, which stops the send loop at its next batch; the reason tells a
		/// priority change apart from a required sync.
		/// </summary>
		public void SoftAbort(bool isPriority)
		{
			SoftAborted = true;
			AbortReason = isPriority ? TransferFailedReason.AbortPriority : TransferFailedReason.AbortSyncRequired;
		}
		
		public void ResetAbortFlag()
		{
			HardAborted = false;
			SoftAborted = false;
		}


		/// <summary>
		/// Reports failure with the given reason without touching the abort flags or the request.
		/// </summary>
		public void Fail(TransferFailedReason reason)
		{
			if (TransferFinished != null) TransferFinished(this, false, reason);
		}

        #endregion

		/// <summary>
		/// Splits the limit evenly over the open streams, rounding down: 1,000,000 bytes/s over 3
		/// streams gives 333,333 each. Nothing happens before streams exist.
		/// </summary>
		public void UpdateStream(long maxbps)
		{
			if (_streams != null)
			{
				long newmaxbps = (long)Math.Floor(maxbps / (double)_streams.Length);
				foreach (ThrottledStreamWrapper stream in _streams)
				{
					stream.SetMaxBPS(newmaxbps);
				}
			}
		}

		public event ProgressChangedDelegate ProgressChanged;
		public event TransferFinishedDelegate TransferFinished;
		public event TransferStartedDelegate TransferStarted;

		/// <summary>
		/// Records the outcome and wakes anything waiting on _waitEvent.
		/// </summary>
		public void Complete(bool success)
		{
			_success = success;
			_waitEvent.Set();
		}
		
		public bool Success
		{
			get{ return _success; }
		}

		public override string LogName
		{
			get { return LOGNAME; }
		}
		
		/// <summary>
		/// Timer callback, every 500 ms during an upload; nothing happens if the position has not
		/// moved since the last call. A speed sample is stored when no ring exists yet or the
		/// window has passed UPDATESPEEDWINDOW seconds: 5,000,000 bytes moved in 10.2 s gives
		/// 490,196 bytes/s. The new position is written back to the state for the next comparison.
		/// </summary>
		private void UpdateCallback(object state)
		{
			try
			{
				LongWrapper lw = (LongWrapper)state;
				
				if (lw.Value == _currentposition)
					return;
				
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
					
					// Wraps the ring index after the last slot.
					if (_speedPos >= ROLLINGBPSSIZE)
						_speedPos = 0;
					
					rollingBps[_speedPos++] = (long)((_currentposition - _startpos) / (DateTime.Now - _starttime).TotalSeconds);
					_starttime = DateTime.Now;
					_startpos = _currentposition;
				}
				
				if (ProgressChanged != null)
					ProgressChanged(this);
				
				lw.Value = _currentposition;
			}
			catch (Exception ex)
			{
				LogEvent(ex.ToString());
			}
		}
		
		/// <summary>
		/// Completes one chunk write on a stream. It adds the bytes to _currentposition, advances
		/// the slice, and then either starts the next chunk of at most TCP_WINDOW_MAX bytes or sets
		/// the slice's event when nothing remains or a hard abort is pending. A zero-byte write or
		/// any exception is logged and the event is set, so the batch wait does not block; the
		/// unsent Remaining then ends the send loop.
		/// </summary>
		private void SendCallback(IAsyncResult asyn)
		{
			UploadStateInfo state = asyn.AsyncState as UploadStateInfo;
			try
			{
				int written = state.Output.EndWrite(asyn);
				if (written == 0)
				{
					//stream closed prematurely..
					throw new TransmissionAbortedException();
				}
				
				// Several stream callbacks can run at once, so the add is atomic.
				Interlocked.Add(ref _currentposition, written);
				
				state.Offset += written;
				state.Remaining -= written;
				
				if (state.Remaining > 0 && !HardAborted)
				{
					//send the next chunk
					int outbytes = (state.Remaining < TCP_WINDOW_MAX) ? state.Remaining : TCP_WINDOW_MAX;
					IAsyncResult res = state.Output.BeginWrite(state.Buffer.Buffer, state.Offset, outbytes, SendCallback, state);
					// Waits up to 60 seconds for the next chunk and closes the stream on timeout.
					if (!res.AsyncWaitHandle.WaitOne(60000, false))
					{
						// Stream timed-out
						state.Output.Close();
					}
				}
				else
				{
					//finished with this one
					state.Evt.Set();
				}
			}
			catch (Exception ex)
			{
				LogEvent(ex.ToString());
 				try
				{
					if (state != null && state.Evt != null)
						state.Evt.Set();
 				}
 				catch (Exception)
 				{}
			}
			finally
			{
				try
				{
 					// On a hard abort the event is set even when part of the slice remains, so the
 					// send loop can leave.
 					if (HardAborted && (state != null && state.Evt != null))
						state.Evt.Set();
				}
				catch (Exception)
				{
					//likely object disposed, just ignore
				}
			}
		}
		
		/// <summary>
		/// Progress of one slice of the shared batch buffer on one stream: where the next chunk
		/// starts, how many bytes are left, and the event to set when the slice is done.
		/// </summary>
		private class UploadStateInfo
		{
			public ThrottledStreamWrapper Output;
			public MemBuffer Buffer;
			public int Offset;
			public int Remaining;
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
