using System;
using Gardalia.Interfaces;
using Gardalia.Synchronisation;
using Gardalia.Objects;
using System.Threading;
using Gardalia.Scanner;
using Gardalia.Notifications;
using System.Collections;
using Gardalia.SocketClient;
using System.Collections.Generic;

namespace Gardalia.Synchronisation.DownSync
{
	/// <summary>
	/// DownSyncTreeObject.
	/// </summary>
	public class DownSyncTreeObject : SyncObject, ICompletable
	{
		/// <summary>
		/// Rebuilds the local tree under _fileid. The reader thread streams entries from the
		/// transfer server while CreateThread creates them, and any failures are retried once
		/// before being queued as separate create items.
		/// </summary>
		private const string LOGNAME = "DownSyncTreeObject";

        private IWaitObject _waitEvent;
		private string _fileid;
		private Message _msg;
		private bool _timedout = false;
		private bool _sent = false;
		private bool _abort = false;
		private volatile bool _aborted = false;
		private Queue<File> _toprocess = new Queue<File>();
		/// <summary>
		/// Folders are looked up by id without regard to case, so a child can have its missing
		/// parent created from this map.
		/// </summary>
		private Dictionary<string, File> _folders = new Dictionary<string, File>(StringComparer.OrdinalIgnoreCase);
		private volatile bool _finished = false;
		private int _processed = 0;
		private List<File> _Failed = new List<File>();
        private bool _success = false;

		/// <summary>
		/// Initializes a new instance of the <see cref="Gardalia.Synchronisation.DownSync.DownSyncTreeObject"/> class.
		/// </summary>
		/// <param name="session">Session.</param>
		/// <param name="fileid">Fileid.</param>
		public DownSyncTreeObject(IUserSession session, string fileid) : base(session)
		{
			_waitEvent = _usersession.Factory.GetWaitObject(false);
			_fileid = fileid;
			
			_msg = new Message(MessageCode.GetTransferServer);
		}

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Gardalia.Synchronisation.DownSync.DownSyncTreeObject"/> success.
        /// </summary>
        /// <value><c>true</c> if success; otherwise, <c>false</c>.</value>
        public bool Success
        {
            get { return _success; }
            private set { _success = value; }
        }

		/// <summary>
		/// Abort this instance.
		/// </summary>
		public void Abort() { _abort = true; }
		
		#region ICompletable implementation
		/// <summary>
		/// The explicit interface Abort is the one that stops the read and worker loops; the public
		/// Abort only sets _abort, which these loops never read.
		/// </summary>
		void ICompletable.Abort()
		{
			_aborted = true;
		}
		#endregion
		
		/// <summary>
		/// Gets a value indicating whether this instance can requeue.
		/// </summary>
		/// <value><c>true</c> if this instance can requeue; otherwise, <c>false</c>.</value>
		public override bool CanRequeue
		{
			get { return false; }
		}

		/// <summary>
		/// Gets the direction.
		/// </summary>
		/// <value>The direction.</value>
		public override SyncDirection Direction
		{
			get { return SyncDirection.Sync; }
		}

		/// <summary>
		/// Gets the message.
		/// </summary>
		/// <value>The message.</value>
		public override Message Message
		{
			get { return _msg; }
		}

		/// <summary>
		/// Transmissions the complete.
		/// </summary>
		/// <returns><c>true</c>, if complete was transmissioned, <c>false</c> otherwise.</returns>
		/// <param name="msg">Message.</param>
		public override bool TransmissionComplete (Message msg)
		{
			base.TransmissionComplete (msg);
			
			bool ret;
			
			switch(msg.Code)
			{
				case MessageCode.ServerTime:
					ret = ServerTime(msg);
					break;
					
				case MessageCode.TransferServer:
					ret = TransferServer(msg);
					break;
					
				default:
					ret = true;
					break;
			}
			
			return ret;
		}
		
		private bool TransferServer(Message msg)
		{
			// Next request is the server time, and its reply starts the stream. Connection details
			// are pointed at the transfer server until the finally block in ServerTime restores
			// them.
			_msg = new Message(MessageCode.GetServerTime);
			
			TransferServer ts = new TransferServer(msg.Data[0]);
			UpdateConnectionDetails(ts.Server, ts.Port);
			
			return false;
		}
		
		private bool ServerTime(Message msg)
		{
			ManualResetEvent evt = new ManualResetEvent(false);
			
			Thread t = new Thread(new ParameterizedThreadStart(CreateThread));
			t.Start((object)evt);
			
			try
			{
				ThrottledStreamWrapper[] streams = SendAdditionalData(new Message(MessageCode.RebuildTree, new FileId(_fileid, IsBackup)), ReadMode.Read);
				
				// Each record is a 2-byte length prefix followed by that many bytes of a
				// serialized File.
				byte[] lenbuffer = new byte[2];
				while(!_aborted)
				{
					int temp = streams[0].Read(lenbuffer, 0, 2);
					if(temp == 0)
						break;
					
					// A short read fills only the second byte; this assumes the first byte has
					// already arrived.
					if(temp != 2)
					{
						temp = streams[0].Read(lenbuffer, 1, 1);
						if(temp == 0)
							break;
					}
					
					// The length is signed Int16, so a prefix above 32767 gives a negative size
					// and the array allocation throws.
					byte[] pre = new byte[BitConverter.ToInt16(lenbuffer, 0)];
					
					temp = streams[0].Read(pre, 0, pre.Length);
					// Loops until the whole record is read; a stream that ends early stops the
					// transfer.
					while(temp < pre.Length)
					{
						int ret = streams[0].Read(pre, temp, pre.Length - temp);
						if(ret == 0)
							break;
						
						temp += ret;
					}
					if(temp != pre.Length)
						break;

					File f = new File(pre);
					
					lock(_toprocess)
					{
						if(f.Type == FileType.Folder)
							_folders.Add(f.Id, f);
						_toprocess.Enqueue(f);
						Monitor.Pulse(_toprocess);
					}
				}
			
				// Tells the worker to drain the queue and exit, then waits for it before the retry
				// pass reads _Failed on this thread.
				_finished = true;
				lock(_toprocess) { Monitor.PulseAll(_toprocess); }
				evt.WaitOne();
				
				if(!_aborted)
				{
					LogEvent("Retrying the failed items");
					// Takes a copy because CreateFile adds to _Failed again while the copy is
					// being walked.
					File[] files = _Failed.ToArray();
					_Failed.Clear();
		
					foreach(File f in files)
					{
						CreateFile(f);
						++_processed;
					}

					LogEvent("Moving final items to the comms queue for normal processing");
					// Items that still fail after one retry are handed to the normal queue as
					// individual create items.
					foreach(File f in _Failed)
					{
						
						if(f.Type == FileType.File)
							_synchronisationHandler.QueueSyncItem(
								new SyncItem(
									new DownSyncFileCreateObject(_usersession, new FileId(f.Id, f.Backup))
								), false, false
							);
						else
							_synchronisationHandler.QueueSyncItem(
								new SyncItem(
									new DownSyncFolderCreateObject(_usersession, new FileId(f.Id, f.Backup))
								), false, false
							);
					}
				}
				
				// Also set when the stream ends early; Success only means the pass finished
				// without an exception.
				Success = true;
				return true;
			}
			finally
			{
				// The worker is still stopped and awaited when an exception happens, so no
				// CreateFile runs after the connection is restored.
				if(!_finished)
				{
					_finished = true;
					lock(_toprocess) { Monitor.PulseAll(_toprocess); }
					evt.WaitOne();
				}
				evt.Close();
				
				UpdateConnectionDetails(_usersession.Config.ServerAddress, _usersession.Config.ServerPort);
			}
		}
		
		private void CreateThread(object state)
		{
			ManualResetEvent evt = (ManualResetEvent)state;
			
			try
			{
				while(!_aborted)
				{
					File f = null;
					
					lock(_toprocess)
					{
						if(_toprocess.Count > 0)
							f = _toprocess.Dequeue();
						else if(_finished)
							break;
						else
						{
							// Waits with a 5 s limit so that _aborted and _finished are checked
							// again even if no pulse arrives.
							if(Monitor.Wait(_toprocess, 5000))
								continue;
						}
					}
					
					if(f == null)
						continue;
					
					CreateFile(f);
					++_processed;
				}
			}
			catch(Exception ex)
			{
				LogEvent(ex.ToString());
			}
			finally { evt.Set(); }
		}
		
		/// <summary>
		/// Creates a single entry locally. Any entry whose parent has no metadata, whose parent
		/// folder does not exist on disk, or whose name clashes under that parent goes to _Failed
		/// for the later retry.
		/// </summary>
		private void CreateFile(File f)
		{
			LogEvent("Processing file {0}", f.Id);
			
			//Firstly check if it exists in the db
			//if so we dont need to care as any updates will
			//be processed separately
			GardaliaFileData meta = _usersession.MetadataHandler.LoadFileData(f.Id);
			if(meta != null)
			{
				LogEvent("File already exists, skipping");
				return;
			}
			
			LogEvent("File does not exist on the client, checking parent {0}", f.ParentId);
			//Now check if the parent exists
			GardaliaFileData parent = _usersession.MetadataHandler.LoadFileData(f.ParentId);
			if(parent == null)
			{
				//if the parent exists in the download list, the create that
				//and try again
				File parentFolder;
				bool knownFolder;
				lock(_toprocess) { knownFolder = _folders.TryGetValue(f.ParentId, out parentFolder); }
				if(knownFolder)
					CreateFile(parentFolder);
				else
				{
					//Otherwise put it in the failed list and we'll retry it later
					LogEvent("Parent not created yet, adding to failed list");
					_Failed.Add(f);
					return;
				}
			}
			
			//Recheck parent (we may ahave just created it)
			parent = _usersession.MetadataHandler.LoadFileData(f.ParentId);
			if(parent == null)
			{
				LogEvent("Parent not created yet, adding to failed list");
				_Failed.Add(f);
				return;
			}
			
			// The same name under the same parent with a different id is treated as a conflict,
			// not as an overwrite.
			if(_usersession.MetadataHandler.FileExistsUnderParentId(f.ParentId, f.Name))
			{
				LogEvent("File already exists at this location, adding to failed list");
				_Failed.Add(f);
				return;
			}
			
			LogEvent("Creating file item {0}, {1} ({2})", f.Name, f.Id, f.Type);
			
			if(_usersession.MetadataHandler.PhysicalItemExists(parent))
			{
				try
				{
					//Create the file
					_usersession.MetadataHandler.CreateNewFilesystemObject(f, (f.Type == FileType.File));
				}
				catch(Exception ex)
				{
					//We catch the exception here so that all other files can be processed
					LogEvent("Error creating file in DownSyncFileCreate:\r\n {0}", ex.ToString());
					_Failed.Add(f);
				}
			}
			else
			{
				//Possibly still doenst exist on the filesystem
				LogEvent("Physical parent does not exist, adding to failed list");
				_Failed.Add(f);
				return;
			}
		}

		/// <summary>
		/// Complete this instance.
		/// </summary>
		public void Complete() { _waitEvent.Set(); }

		/// <summary>
		/// a wait call
		/// </summary>
		public void  WaitForFinish(bool timeout) 
		{
			if(timeout)
				_timedout = !_waitEvent.WaitOne(TIMEOUT, false);
			else
				_waitEvent.WaitOne();
			
			if(_timedout && _sent)
			{
				_timedout = false;
				_waitEvent.WaitOne();
			}
		}
		
		/// <summary>
		/// Gets a value indicating whether this instance timed out.
		/// </summary>
		/// <value><c>true</c> if timed out; otherwise, <c>false</c>.</value>
		public bool TimedOut { get { return _timedout; } }

		/// <summary>
		/// Used for logging
		/// </summary>
		/// <value>The log name.</value>
		public override string LogName { get { return LOGNAME; } }
	}
}
