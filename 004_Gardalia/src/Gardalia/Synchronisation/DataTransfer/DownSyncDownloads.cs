/*
 * Asks the server for files uploaded since a given row-version timestamp, decides which of them to
 * download, and moves the stored download start point forward. TransmissionComplete sends each
 * reply to a handler according to its code. UploadedFiles checks each listed file against local
 * metadata and queues FileDownloadObjects through the synchronisation handler. It then sets
 * Config.DownloadStart either to the highest row version seen or to a server time. A wait event,
 * set by Complete, lets callers block in WaitForFinish, and the _aborted flag stops the per-file
 * loop early.
 */
using System;
using System.Collections;

using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation.DataTransfer
{
	public class DownSyncDownloads : SyncObject, ICompletable 
	{
		/// <summary>
		/// Holds the greatest RowVersion in the current reply; GreaterThan throws unless each row
		/// version compared against it is also 8 bytes long.
		/// </summary>
		private byte[] _newtime = new byte[8];
		private byte[] _since;
		private Message _message;
		private IWaitObject _waitEvent;
		private bool _timedout = false;
		private bool _sent = false;
		private const string LOGNAME = "DownSyncDownloads";
		
		/// <summary>
		/// Volatile, so a write from another thread is seen by the download loop.
		/// </summary>
		private volatile bool _aborted = false;

		public DownSyncDownloads(IUserSession session, byte[] since) : base(session)
		{
			_waitEvent = session.Factory.GetWaitObject(false);
			_since = since;
			_message = new Message(MessageCode.GetFilesUploadedSince, new ITransmittable[]{ new TimeStamp(since, true)});
		}

		#region SyncObject Members

		public override Message Message
		{
			get
			{
				return _message;
			}
		}

		public override SyncDirection Direction
		{
			get
			{
				return SyncDirection.Sync;
			}
		}

		/// <summary>
		/// UploadedFiles and TryAgainLater return true without setting the wait event; only an
		/// unrecognised code reaches Complete, and Error throws.
		/// </summary>
		public override bool TransmissionComplete(Message msg)
		{
			switch(msg.Code)
			{
				case MessageCode.UploadedFiles:
					return UploadedFiles(msg);

				case MessageCode.TryAgainLater:
					return TryAgainLater(msg);

				case MessageCode.Error:
					throw new DownSyncFailedException();

				default:
					Complete();
					return true;
			}
		}
		
		public override string DisplayName
		{
			get
			{
				return GetResourceString("DownSyncDownloads_DisplayName");
			}
		}

		#endregion
		/// <summary>
		/// UploadedFiles
		/// The msg will consist of an array of types File, with the following properties
		///	Id, RowVersion, RevisionId, FileVersionId, Size, DataId, FileDeleted, Name
		/// </summary>
		/// <param name="msg"></param>
		private bool UploadedFiles(Message msg)
		{
			File[] files = new File[msg.Data.Length];
			int index = 0;
			foreach(byte[] data in msg.Data)
			{
				files[index++] = new File(data);
			}

			// An empty reply means nothing new, so the start point becomes the current server time
			// and the polling interval grows.
			if(files.Length == 0)
			{
				Message srverTime = GetAdditionalData(new Message(MessageCode.GetServerTime, new ITransmittable[]{new IntWrapper(2)}));
				if(srverTime == null || srverTime.Code != MessageCode.ServerTime)
				{
					throw new DownSyncFailedException();
				}
				TimeStamp stamp = new TimeStamp(srverTime.Data[0]);
				_usersession.Config.DownloadStart = stamp.Index;
				_synchronisationHandler.IncreaseDownloadInterval();

				return true;
			}
			else
			{
				// Files came back, so polling goes back to its base interval.
				_synchronisationHandler.ResetDownloadInterval();

				ArrayList downloadObjects = new ArrayList(files.Length);

				foreach(File file in files)
				{
					if(_aborted)
						break;

					//sort out most recent version time.
					//always set download start to this

					if(GreaterThan(file.RowVersion, _newtime))
						_newtime = file.RowVersion;

					//need to check if this file is already in db
					//if it is, need to check:
					//	deleted state, ignore if deleted
					//	backup state, ignore if backup
					//  changes, ignore if have changes
					//	check data id, if they are the same, do not download
					//	check changelog, any transferable changes means we should just skip here.
					
					GardaliaFileData gardaliaFile = _usersession.MetadataHandler.LoadFileData(file.Id);
					
					// Only files already held in local metadata and not deleted can be queued;
					// files unknown locally are passed over here.
					if(gardaliaFile != null && !gardaliaFile.Deleted)
					{
						if(gardaliaFile.Duplicate)
						{
							gardaliaFile.Duplicate = false;
							_usersession.MetadataHandler.SaveFileData(gardaliaFile);
						}
						// Skips backups, files with local content changes, files whose data is
						// already current, files kept online and files the metadata handler rules
						// out.
						if(gardaliaFile.Backup
							|| gardaliaFile.ChangeLogContains(ChangeType.Contents)
                            || gardaliaFile.DataId == file.DataId
                            || gardaliaFile.DownloadPref == DownloadPreference.KeepOnline
							|| !_usersession.MetadataHandler.ShouldTransfer(gardaliaFile))
						{
							continue;
						}
					
						//need to reset the localstate to downloading
						gardaliaFile.DataId = 0;
						_usersession.MetadataHandler.SetDownloadState(gardaliaFile.Id, true, gardaliaFile.Online, 0);

						FileDownloadObject downloadObject = new FileDownloadObject(_usersession, gardaliaFile);
						downloadObject.IsBackup = gardaliaFile.Backup;
						downloadObjects.Add(downloadObject);
					}
				}
			
				// Runs even after an abort, queueing only the objects gathered before the loop
				// broke.
				_synchronisationHandler.QueueDownloads((SyncObject[])downloadObjects.ToArray(typeof(SyncObject)), IsBackup);
				
				if(_aborted)
				{
					return true;
				}

				//if last object has same timestamp as since, 
				//then should reset since to server times to account for object skipping
				if(RowVersionsMatch(_newtime, _since))
				{
					Message srverTime = GetAdditionalData(new Message(MessageCode.GetServerTime, new ITransmittable[]{new IntWrapper(2)}));
					if(srverTime == null || srverTime.Code != MessageCode.ServerTime)
					{
						throw new DownSyncFailedException();
					}
					TimeStamp stamp = new TimeStamp(srverTime.Data[0]);
					_usersession.Config.DownloadStart = stamp.Index;
					return true;
				}
				else
				{
					// Advances to the highest row version, e.g. replies at ...05 and ...09 give
					// ...09.
					_usersession.Config.DownloadStart = _newtime;
					return true;
				}
			}
		}

		/// <summary>
		/// Compares byte by byte; different lengths give false, and a null argument throws.
		/// </summary>
		public bool RowVersionsMatch(byte[] version1, byte[] version2)
		{
			if(version1 == null)
			{
				throw new ArgumentNullException("version1");
			}
			if(version2 == null)
			{
				throw new ArgumentNullException("version2");
			}
			if(version1.Length != version2.Length)
			{
				return false;
			}
			else
			{
				for(int i = 0; i < version1.Length; i++)
				{
					if(version1[i] != version2[i])
					{
						return false;
					}
				}
				return true;
			}

		}


		/// <summary>
		/// Compares from the first byte as the most significant, e.g. {0,2} against {0,1} is equal
		/// at index 0 and greater at index 1, so true; equal arrays give false.
		/// </summary>
		private static bool GreaterThan(byte[] left, byte[] right)
		{
			if(left.Length != right.Length)
				throw new Exception("byte lengths do not match!");

			for(int i=0;i<left.Length;i++)
			{
				if(left[i] > right[i])
					return true;
				if(left[i] < right[i])
					return false;
			}
			return false;
		}

		private bool TryAgainLater(Message msg)
		{
			// If the first data element is present and not empty, its LongWrapper value replaces
			// the 30000 default.
			long timeout = 30*1000; //default is 30 seconds
			if(msg.Data.Length > 0 && msg.Data[0].Length > 0)
			{
				LongWrapper wrapper = new LongWrapper(msg.Data[0]);
				timeout = wrapper.Value;
			}
			_synchronisationHandler.SetDownloadInterval(timeout);


			return true;
		}

		public void Abort()
		{
		}

		#region ICompletable Members

		/// <summary>
		/// Setting the flag makes the loop in UploadedFiles break and return before the start point
		/// is updated.
		/// </summary>
		void ICompletable.Abort()
		{
			_aborted = true;
		}

		public void Complete()
		{
			_waitEvent.Set();
		}

		/// <summary>
		/// With timeout true, waits up to TIMEOUT and records in _timedout whether the event was
		/// never set; with false, it waits without limit.
		/// </summary>
		public void WaitForFinish(bool timeout)
		{
			if(timeout)
			{
				_timedout = !(_waitEvent.WaitOne(TIMEOUT, false));
			}
			else
			{
				_waitEvent.WaitOne();
			}

			if(_timedout && _sent)
			{
				_timedout = false;
				_waitEvent.WaitOne();
			}
		}

		public bool TimedOut
		{
			get
			{
				return _timedout;
			}
		}

		#endregion

		#region SyncObject Members

		public override string LogName
		{
			get
			{
				return LOGNAME;
			}
		}

		#endregion
	}
}
