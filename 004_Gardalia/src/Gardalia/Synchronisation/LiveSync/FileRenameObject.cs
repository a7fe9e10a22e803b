/*
 * Uploads a file or folder's changed details and reacts to the server's answer. Message builds the
 * item from local metadata on first read and caches it; a locally deleted item gets a delete
 * object queued and no message. It also snapshots the change log so a successful reply can mark
 * those changes processed. Conflicting replies hand the item to down-sync objects, a missing item
 * queues a create, and missing parents and unknown codes requeue this object after clearing the
 * cached message so the next read rebuilds it.
 */
using System;
using Gardalia.Interfaces;
using Gardalia.Data;
using Gardalia.Exceptions;
using Gardalia.Objects;

namespace Gardalia.Synchronisation.LiveSync
{
    public class FileRenameObject : SyncObject
    {
        private const string LOGNAME = "FileRenameObject";

		private string _fileid;
		private Message _message;
		/// <summary>
		/// Set by Message and by ParentNotFound; subclasses read it for DisplayName, and the reply
		/// handlers use its Type to choose between file and folder objects.
		/// </summary>
		internal File _file;
		/// <summary>
		/// Snapshot taken when the message is built, read back by FileDetailsUpdated.
		/// </summary>
		private Change[] _changelog = null;
		
		#region Constructors

		public FileRenameObject(IUserSession session, string fileid) : base(session, fileid)
		{
			_fileid = fileid;
		}

		#endregion

		#region Events

		public override bool TransmissionComplete(Message msg)
		{
			base.TransmissionComplete(msg);

			switch(msg.Code)
			{
				case MessageCode.FileDetailsUpdated:
					// Falls through to return true after the switch.
					FileDetailsUpdated(msg);
					break;
				case MessageCode.FileChanged:
					return FileChanged(msg);
				case MessageCode.ParentNotFound:
					return ParentNotFound(msg);
				case MessageCode.FileExists:
					return FileExists(msg);
				case MessageCode.FileNotFound:
					return FileNotFound();
				case MessageCode.CannotUndeleteFile:
					// Relies on _file from the earlier Message read to choose a file or folder
					// down-sync delete for the same id.
					if(_file.Type == FileType.File)
						Transmit(new SyncItem(new DownSync.DownSyncFileDeleteObject(_usersession, new FileId(_fileid, IsBackup))));
					else
						Transmit(new SyncItem(new DownSync.DownSyncFolderDeleteObject(_usersession, new FileId(_fileid, IsBackup))));
					return true;
				case MessageCode.InvalidParent:
					if (_file.Type == FileType.File)
						Transmit(new SyncItem(new DownSync.DownSyncFileUpdateObject(_usersession, new FileId(_fileid, IsBackup))), true);
					else
						Transmit(new SyncItem(new DownSync.DownSyncFolderUpdateObject(_usersession, new FileId(_fileid, IsBackup))), true);
					return true;
				default:

					// Clearing the cached message makes the requeued object rebuild it from
					// current metadata.
					_message = null;

					LogEvent(msg);

					ReQueue();

					break;
			}

			return true;
		}

		#endregion

        #region Properties

		public override Message Message
		{
			get
			{
				if (_message == null)
				{
					_file = BuildFileItem(_fileid);

					// No message is produced when no item can be built for the id.
					if(_file == null) 
						return null;

					//if the file we are renaming has been deleted in the meantime just move on
					//because thats really all that matters
					if(_file.DeletedDate != DateTime.MinValue)
					{
						if (_file.Type == FileType.File)
							Transmit(new SyncItem(new FileDeleteObject(_usersession, _file.Id)), true);
						else
							Transmit(new SyncItem(new FolderDeleteObject(_usersession, _file.Id)), true);

						return null;
					}

					//make a copy of the changelog in case this gets re-ordered manually by the
					// MetadataHandler
                    _changelog = (Change[])_usersession.MetadataHandler.LoadFileData(_fileid).ChangeLog.Clone();

					_message = new Message(MessageCode.UpdateFileDetails, new File[] { _file });
				}
				return _message;
			}
		}

		public override SyncDirection Direction
		{
			get { return SyncDirection.Up; }
		}


		#endregion

		#region abstract Properties

		public override string DisplayName
		{
			get { return _file == null ? null : string.Format(GetResourceString("Sync_RenamingFile"), _file.Name); }
		}

		#endregion

		#region Overrides

		public override void TransmissionFail(FailureReason reason, string message)
		{
			// Cleared so a retry builds a fresh message rather than resending the old one.
			_message = null;
			base.TransmissionFail(reason, message);
		}

		#endregion

		#region Events

		private bool FileChanged(Message msg)
		{
			LogEvent("FileChanged()");

			// The server's copy comes from the first data element; Morph is tried with it first,
			// and the down-sync update is queued as its own item only when there is no copy or
			// Morph returns false.
			File remoteFile = msg.Data.Length > 0 ? new File(msg.Data[0]) : null;

			SyncObject update = _file.Type == FileType.File ? (SyncObject)new DownSync.DownSyncFileUpdateObject(_usersession, new FileId(_fileid, IsBackup)) :
				new DownSync.DownSyncFolderUpdateObject(_usersession, new FileId(_fileid, IsBackup));

			if (remoteFile == null || !Morph(update, new Message(MessageCode.FileDetails, remoteFile)))
			{
				Transmit(new SyncItem(update));
			}

			return true;
		}

		private bool FileExists(Message msg)
		{
			LogEvent("FileExists()");

			File file = msg.Data.Length > 0 ? new File(msg.Data[0]) : null;

			// Uses the id of the item the server reports when one is returned, otherwise this
			// item's own id.
			SyncObject update = _file.Type == FileType.File ? (SyncObject)new DownSync.DownSyncFileUpdateObject(_usersession, new FileId(file == null ? _fileid : file.Id, IsBackup)) :
				new DownSync.DownSyncFolderUpdateObject(_usersession, new FileId(file == null ? _fileid : file.Id, IsBackup));

			if (file == null || !Morph(update, new Message(MessageCode.FileDetails, file)))
			{
				Transmit(new SyncItem(update));
			}

			return true;
		}		
		
		private bool ParentNotFound(Message msg)
		{
			LogEvent("ParentNotFound()");

			//if this file has been deleted out from under us, just move on
			_file = BuildFileItem(_fileid);
			if (_file == null || _file.DeletedDate != DateTime.MinValue)
			{
				LogEvent("ID {0} has been deleted, exiting", _fileid);
				return true;
			}

			// A reply without data passes a null parent to the two-argument ParentNotFound before
			// the rename is requeued.
			File parent = msg.Data.Length > 0 ? new File(msg.Data[0]) : null;

			ParentNotFound(parent, _fileid);

			_message = null;
			ReQueue();

			return true;
		}

		private void FileDetailsUpdated(Message msg)
		{
		    // Data[0] is read without a length check.
		    var metadata = new File(msg.Data[0]);

		    LogEvent("FileDetailsUpdated() id {0}. Name {1}", metadata.Id, metadata.Name);

			try
			{
				var file = _usersession.MetadataHandler.LoadFileData(metadata.Id);
				// Missing or locally deleted items get no new row version.
				if (file == null || file.Deleted == true)
				{
					return;
				}

			    // Cloned so the stored row version does not share the reply's array.
			    file.RowVersion = (byte[]) metadata.RowVersion.Clone();

				// because we may not sync the items where DownSyncRename changes will be deleted in the response and cached items in the changelog may not reflect
				// what the server returns - we dirty the changelog cache for all the items in the changelog except for changes relating to contents
				// the content check is to ensure we don't mistakenly resend file data after an upload
				foreach (var change in _changelog)
					if (change.Type != ChangeType.Contents && change.Type != ChangeType.Duplicate && change.Type != ChangeType.Upload)
					{
						// Runs once per qualifying change: a log of Rename, Contents and Move
						// calls this twice and flags Rename and Move processed, leaving Contents
						// untouched.
						file.MarkChangeLogDirty();
						change.Processed = true;
					}

				_usersession.MetadataHandler.SaveFileData(file);
			}
			catch (FileNotFoundException)
			{
				// A missing item is only logged; nothing is saved and the reply still counts as
				// handled.
				LogEvent("FileNotFoundException in rename for {0} in {1}", metadata.Name, metadata.ParentId);
			}
		}

		#endregion

		#region Events (FileNotFound)

		private bool FileNotFound()
		{
			LogEvent("FileNotFound, Queuing a Create sync object");

			// Chooses file or folder creation from the item built by Message.
			if (_file.Type == FileType.File)
				Transmit(new SyncItem(new FileCreateObject(_usersession, _file.Id)), true);
			else
				Transmit(new SyncItem(new FolderCreateObject(_usersession, _file.Id)), true);

			return true;
		}

		#endregion

		public override string LogName
		{
			get { return LOGNAME; }
		}
	}
}
