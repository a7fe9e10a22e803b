using System;
using System.Linq;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Scanner;
using Gardalia.Notifications;
using Mono.Unix;
using Gardalia.Synchronisation;
using System.IO;
using Gardalia.EncryptionLibrary;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Gardalia.SocketClient;
using System.Collections.Generic;
using System.Threading;
using File = Gardalia.Objects.File;

namespace Gardalia.Synchronisation
{
	/// <summary>
	/// PreSyncStreamObject.
	/// </summary>
	public class PreSyncStreamObject : SyncObject, ICompletable
	{
		/// <summary>
		/// The LOGNAME.
		/// </summary>
		public const string LOGNAME = "PreSyncStreamObject";

		/// <summary>
		/// Runs the first full pre-sync: server time, then transfer server, then count, then the
		/// stream. Entries are created as in the tree rebuild, with progress events.
		/// </summary>
		private Message _msg;
		private bool _timedout;
		private long _count = 0;
		private List<File> _Failed = new List<File>();
		private bool _aborted = false;
        private ManualResetEvent _waitEvent = new ManualResetEvent(false);
        private bool _success = false;
		private Queue<File> _toprocess = new Queue<File>();
		private Dictionary<string, File> _folders = new Dictionary<string, File>(StringComparer.OrdinalIgnoreCase);
		private volatile bool _finished = false;
		private int _processed = 0;
		/// <summary>
		/// Occurs when on item completed.
		/// </summary>
		public event Action<int> OnItemCompleted;
		/// <summary>
		/// Occurs when on count received.
		/// </summary>
		public event Action<int> OnCountReceived;

		/// <summary>
		/// Gets the total items.
		/// </summary>
		/// <value>The total items.</value>
		public int TotalItems { get { return (int)_count; } }

		/// <summary>
		/// Initializes a new instance of the <see cref="Gardalia.Synchronisation.PreSyncStreamObject"/> class.
		/// </summary>
		/// <param name="session">Session.</param>
		public PreSyncStreamObject(IUserSession session) : base(session)
		{
			_msg = new Message(MessageCode.GetServerTime);
		}

        public bool Success
        {
            get { return _success; }
        }

		/// <summary>
		/// Gets a value indicating whether this instance can requeue.
		/// </summary>
		/// <value><c>true</c> if this instance can requeue; otherwise, <c>false</c>.</value>
		public override bool CanRequeue { get { return false; } }

		/// <summary>
		/// Gets the direction.
		/// </summary>
		/// <value>The direction.</value>
		public override SyncDirection Direction { get { return SyncDirection.Down; } }

		/// <summary>
		/// Gets the name of the display.
		/// </summary>
		/// <value>The name of the display.</value>
		public override string DisplayName { get { return GetResourceString("PreSync_DisplayName"); } }

		/// <summary>
		/// Gets the name of the log.
		/// </summary>
		/// <value>The name of the log.</value>
		public override string LogName { get { return PreSyncStreamObject.LOGNAME; } }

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
			bool ret;
			
			base.TransmissionComplete (msg);
			
			switch(msg.Code)
			{
				case MessageCode.ServerTime:
					ret = ServerTime(msg);
					break;
					
				case MessageCode.TransferServer:
					ret = TransferServer(msg);
					break;
					
				case MessageCode.PreSyncCount:
					ret = PreSyncCount(msg);
					break;
					
				default:
					ret = true;
					break;
			}
			
			return ret;
		}
		
		private bool TransferServer(Message msg)
		{
			_msg = new Message(MessageCode.GetPreSyncCount);
			
			TransferServer ts = new TransferServer(msg.Data[0]);
			UpdateConnectionDetails(ts.Server, ts.Port);
			
			return false;
		}
		
		private bool ServerTime(Message msg)
		{
			
			// Stores the server time before the stream starts, so changes made after this point
			// come from later syncs.
			_usersession.Config.PreSyncTime = new TimeStamp(msg.Data[0], true).Index;
			
			_msg = new Message(MessageCode.GetTransferServer);
			return false;
		}
		
		private bool PreSyncCount(Message msg)
		{
			// The count is a long but is cast to int for TotalItems and the event; values above
			// int.MaxValue would wrap.
			_count = new LongWrapper(msg.Data[0]).Value;
			
			if(OnCountReceived != null)
				OnCountReceived.Invoke((int)_count);
			
			ManualResetEvent evt = new ManualResetEvent(false);
			// Entries are added to the folder map only until the first file appears, which relies
			// on the server sending every folder before any file.
			bool creatingFolder = true;
			
			Thread t = new Thread(new ParameterizedThreadStart(CreateThread));
			t.Start((object)evt);
			
			try
			{
				ThrottledStreamWrapper[] streams = SendAdditionalData(new Message(MessageCode.GetPreSyncStream), ReadMode.Read);
				
				byte[] lenbuffer = new byte[2];
				while(!_aborted)
				{
					int temp = streams[0].Read(lenbuffer, 0, 2);
					if(temp == 0)
						break;
					
					if(temp != 2)
					{
						temp = streams[0].Read(lenbuffer, 1, 1);
						if(temp == 0)
							break;
					}

					byte[] pre = new byte[BitConverter.ToInt16(lenbuffer, 0)];
					
					temp = streams[0].Read(pre, 0, pre.Length);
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
					
					if(f.Type == FileType.File && creatingFolder)
						creatingFolder = false;
					
					lock(_toprocess)
					{
						if(creatingFolder)
							_folders.Add(f.Id, f);
						_toprocess.Enqueue(f);
						Monitor.Pulse(_toprocess);
					}
				}
				
				_finished = true;
				lock(_toprocess) { Monitor.PulseAll(_toprocess); }
				evt.WaitOne();
				
				if(!_aborted)
				{
					LogEvent("Retrying the failed items");
					File[] files = _Failed.ToArray();
					_Failed.Clear();
		
					foreach(File f in files)
					{
						CreateFile(f);
						++_processed;
						if(OnItemCompleted != null)
							OnItemCompleted.Invoke(_processed);
					}

					LogEvent("Moving final items to the comms queue for normal processing");
					foreach(File f in _Failed)
					{
						
						if(f.Type == FileType.File)
							_synchronisationHandler.QueueSyncItem(
								new SyncItem(
									new DownSync.DownSyncFileCreateObject(_usersession, new FileId(f.Id, f.Backup))
								), false, false
							);
						else
							_synchronisationHandler.QueueSyncItem(
								new SyncItem(
									new DownSync.DownSyncFolderCreateObject(_usersession, new FileId(f.Id, f.Backup))
								), false, false
							);
					}
				}
				
				_success = !_aborted;

				return true;
			}
			finally
			{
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
							if(Monitor.Wait(_toprocess, 5000))
								continue;
						}
					}
					
					if(f == null)
						continue;
					
					CreateFile(f);
					++_processed;
					// Raised on the worker thread, so handlers must marshal to the UI themselves.
					if(OnItemCompleted != null)
						OnItemCompleted(_processed);
				}
			}
	        catch(Exception ex)
            {
                LogEvent("Fatal error presyncing - " + ex.ToString());
                // A worker exception sets _aborted, which also stops the reader loop and skips the
                // retry pass; _success is then left false.
                Abort();
            }
	        finally{ evt.Set(); }
		}
		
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
				File pf;
				bool found;
				lock(_toprocess) { found = _folders.TryGetValue(f.ParentId, out pf); }
				if(found)
					CreateFile(pf);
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
			// Unlike the other items, this never waits again after a timeout.
			if(timeout)
				_timedout = !_waitEvent.WaitOne(TIMEOUT, false);
			else
				_waitEvent.WaitOne();
		}

		/// <summary>
		/// Gets a value indicating whether this instance timed out.
		/// </summary>
		/// <value><c>true</c> if timed out; otherwise, <c>false</c>.</value>
		public bool TimedOut { get { return _timedout; } }

		/// <summary>
		/// Abort this instance.
		/// </summary>
		public void Abort() { _aborted = true; }
	}
}
