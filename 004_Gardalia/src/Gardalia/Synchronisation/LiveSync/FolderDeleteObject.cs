using System;
using Gardalia.Interfaces;
using Gardalia.Data;
using Gardalia.Objects;

namespace Gardalia.Synchronisation.LiveSync
{
    /// <summary>
    /// Deletes a folder in two round trips: it first asks for the folder's children, and sends
    /// DeleteFile only when none block the delete.
    /// </summary>
    public class FolderDeleteObject : SyncObject
    {
        private const string LOGNAME = "FolderDeleteObject";

		private string _fileid;
		private Message _message;
		private File _file;
		
		#region Constructors

		public FolderDeleteObject(IUserSession session, string fileid) : base(session, fileid)
		{
			_fileid = fileid;
		}

		#endregion

		#region Overrides

		public override bool TransmissionComplete(Message msg)
		{
			// The base handler runs first for every reply.
			base.TransmissionComplete(msg);

			switch(msg.Code)
			{
				case MessageCode.FileDeleted:
					return FileDeleted();
				case MessageCode.SubItems:
					return SubItems(msg);
				case MessageCode.FileChanged:
					return FolderChanged(msg);
				default:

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
					GardaliaFileData metadata = _usersession.MetadataHandler.LoadFileData(_fileid);
					if (metadata == null)
						return null;

					_file = BuildFileItem(metadata);
					// Only an item already marked deleted locally is processed; a live folder
					// produces no message.
					if (_file == null || _file.DeletedDate == DateTime.MinValue)
						return null;

					//if we have created this file then don't bother sending a delete message, just purge
					//it from the system and move on
					if (!metadata.IsSynced && metadata.ChangeLogContains(ChangeType.Create))
					{
						FileDeleted();
						return null;
					}

					// The first request fetches the children; the delete itself is sent only from
					// SubItems.
					_message = new Message(MessageCode.GetSubItems, _file);
				}
				return _message;
			}
		}

		public override string DisplayName
		{
			get { return _file == null ? null : string.Format(GetResourceString("Sync_DeletingFolder"), _file.Name); }
		}

		public override SyncDirection Direction
		{
			get { return IsBackup ? SyncDirection.Backup : SyncDirection.Up; }
		}

		#endregion

		#region Overrides

		public override void TransmissionFail(FailureReason reason, string message)
		{
			_message = null;
			base.TransmissionFail(reason, message);
		}

		#endregion

		#region Events

		private bool FileDeleted()
		{
			LogEvent("FileDeleted() id {0}, Name {1}", _file.Id, _file.Name);

			// The second argument is passed as true; the shown code does not say what it controls.
			_usersession.MetadataHandler.DeleteFileMetaData(_fileid, true);

			return true;
		}		
		
		private bool SubItems(Message msg)
		{
			LogEvent("SubItems()");

			// Each raw entry in the reply becomes one child item.
			File[] files = new File[msg.Data.Length];
			int i = 0;
			foreach (byte[] f in msg.Data)
				files[i++] = new File(f);

			bool sendDelete = true;
			bool reQueue = false;

			// With no children there is nothing to check, so the delete goes out at once.
			if (files.Length == 0)
			{
				LogEvent("files.Length == 0");
				_message = new Message(MessageCode.DeleteFile, _file);
				// Returning false appears to keep this object active so the replaced _message is
				// sent as the next request; the same holds where the delete is sent further down.
				return false;
			}

			foreach (File file in files)
			{
				//new items can break the folder deletion! stop it ID 6022467
				if (file.DeletedDate == DateTime.MinValue)
				{
					var fileData = _usersession.MetadataHandler.LoadFileData(file.Id);
					// A child unknown on this client was added on the server since the last sync;
					// it is downloaded first, then the delete is retried.
					if (fileData == null)
					{
						LogEvent("File is new, cannot delete {0}", file.Name);

						//if its a new item the abort, we cannot delete
						if (file.Type == FileType.File)
							Transmit(new SyncItem(new DownSync.DownSyncFileCreateObject(_usersession, new FileId(file.Id, file.Backup))));
						else
							Transmit(new SyncItem(new DownSync.DownSyncFolderCreateObject(_usersession, new FileId(file.Id, file.Backup))));

						sendDelete = false;
						reQueue = true;
						break;
					}
					
					// Differing row versions mean the server copy changed after the last sync.
					if (!GardaliaFileData.RowVersionsMatch(file.RowVersion, fileData.RowVersion))
					{
						LogEvent("File has changed on server, cannot delete {0}", file.Name);
						LogEvent("file.RowVersion = {0}, fileData.RowVersion = {1}", BitConverter.ToString(file.RowVersion), BitConverter.ToString(fileData.RowVersion));

						//only downsync this particular item and then requeue the delete operation. a full downsync might pull down items that aren't ready to be purged.
						if (file.Type == FileType.File)
							Transmit(new SyncItem(new DownSync.DownSyncFileCreateObject(_usersession, new FileId(file.Id, file.Backup))));
						else
							Transmit(new SyncItem(new DownSync.DownSyncFolderCreateObject(_usersession, new FileId(file.Id, file.Backup))));
						sendDelete = false;
						reQueue = true;
						break;
					}

					// Always true at this point, because the outer check already ensured it.
					if (file.DeletedDate == DateTime.MinValue)
					{
						LogEvent("Fileid {0} has not been deleted on the server yet", file.Id);
						//if were trying to delete an item that's already marked as deleted on the client
						//then we might be trying to nuke the wrong thing, lets check the deletedate of the item
						//as well.
						if (fileData.Deleted)
						{
							LogEvent("File is deleted on the client, queuing delete");
							// send a delete for the new item
							if (file.Type == FileType.File)
								Transmit(new SyncItem(new FileDeleteObject(_usersession, file.Id)));
							else
								Transmit(new SyncItem(new FolderDeleteObject(_usersession, file.Id)));
						}
						else if (file.ParentId != fileData.ParentId)
						{
							LogEvent("Client item has moved, queuing update");
							//seen this happen quite a bit - if on the server, the file is located somewhere else. 5697071
							if (file.Type == FileType.File)
								Transmit(new SyncItem(new DownSync.DownSyncFileUpdateObject(_usersession, new FileId(file.Id, file.Backup))));
							else
								Transmit(new SyncItem(new DownSync.DownSyncFolderUpdateObject(_usersession, new FileId(file.Id, file.Backup))));
						}
						else
						{
							LogEvent("Client item is not marked for deletion while deleting parent, serious error");
						}

						// Any live child reaching here stops this delete and brings it back later,
						// but the loop keeps going and queues work for the remaining children too.
						sendDelete = false;
						reQueue = true;
					}
				}
			}

			if (sendDelete)
			{
				LogEvent("Sending Delete");
				_message = new Message(MessageCode.DeleteFile, _file);
				return false;
			}
			else if (reQueue)
			{
				_message = null;
				ReQueue();

				return true;
			}

			return true;
		}

		private bool FolderChanged(Message msg)
		{
			LogEvent("FolderChanged()");

			File remoteFile = msg.Data.Length > 0 ? new File(msg.Data[0]) : null;

			// Always a folder download, since this object only ever handles folders.
			SyncObject update = new DownSync.DownSyncFolderUpdateObject(_usersession, new FileId(_fileid, IsBackup));

			if (remoteFile == null || !Morph(update, new Message(MessageCode.FileDetails, remoteFile)))
			{
				Transmit(new SyncItem(update));
			}

			return true;
		}

		#endregion

		public override string LogName
		{
			get { return LOGNAME; }
		}
	}
}
