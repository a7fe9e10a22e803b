/*
 * Uploads the creation of a locally created file or folder, first asking the server what it
 * already holds for that item and then settling any clash before inserting. The Message getter
 * loads local metadata, fills _file and a snapshot _changelog, and sends GetFileDetails.
 * TransmissionComplete then branches on the reply code. A reply may send InsertFile, send
 * UpdateFileDetails to take over a server item, hand the work to a down-sync update, give the
 * local item a fresh id, or mark the snapshot's changes processed after success. The handlers read
 * _file and _changelog, so they rely on the getter having run first. Setting _message to null and
 * calling ReQueue makes the next send rebuild the request from current metadata.
 */
using System;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Utilities;
using System.Linq;
using Gardalia.Synchronisation.UpSync;
using Gardalia.Synchronisation.DownSync;
using Gardalia.Synchronisation.LiveSync;
using Gardalia.Utilities.HashUtilities;

namespace Gardalia.Synchronisation.LiveSync
{
    /// <summary>
    /// object used to create a file in datacentre
    /// </summary>
    public class FileCreateObject : SyncObject
	{
        private const String LOGNAME = "FileCreateObject";
        /// <summary>
        /// Cached request. Null makes the Message getter rebuild it from metadata. Handlers that
        /// set it to a follow-up request return false.
        /// </summary>
        private Message _message;
        /// <summary>
        /// Can be replaced during the object's life, by FileExists and ChangeId, when the local
        /// item is re-keyed to a new GUID.
        /// </summary>
        protected String _fileid;
        /// <summary>
        /// Built from local metadata by the getter, FileNotFound and ParentNotFound, and read by
        /// every response handler. TakeOverItem overwrites its id and version with the server's.
        /// </summary>
        protected File _file;
        /// <summary>
        /// Taken when the request is built. Array.Clone copies only the array, so its entries are
        /// the same Change objects that the getter loaded.
        /// </summary>
        private Change[] _changelog;

        /// <summary>
        /// constructor. nudge off for unqueued sync
        /// </summary>
        /// <param name="session"></param>
        /// <param name="fileid"></param>
		public FileCreateObject(IUserSession session, String fileid) : base(session, fileid)
		{
            _fileid = fileid;
		}

        /// <summary>
        /// process response
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);

            switch (msg.Code)
            {
                case MessageCode.FileDetails:
                    return FileDetails(msg);

                case MessageCode.FileNotFound:
                    return FileNotFound();

                case MessageCode.FileChanged:
                    return FileChanged();

                case MessageCode.FileDetailsUpdated:
                    return FileDetailsUpdated(msg);

                case MessageCode.FileInserted:
                    return FileInserted(msg);

                case MessageCode.ParentNotFound:
                    return ParentNotFound(msg);

                case MessageCode.FileExists:
                    return FileExists(msg);

                // Uses _file from the earlier getter call and does not reload metadata. It queues
                // a down-sync delete matching the item's type.
                case MessageCode.CannotUndeleteFile:

                    // get the id from memory in the first query
                    // don't load and save again, causes too much overhead

                    if (_file.Type == FileType.File)
                        Transmit(new SyncItem(new DownSyncFileDeleteObject(_usersession, new FileId(_fileid, this.IsBackup))));
                    else
                        Transmit(new SyncItem(new DownSyncFolderDeleteObject(_usersession, new FileId(_fileid, this.IsBackup))));
                    return true;

                // For any other code, the cached request is dropped and the item is requeued, so
                // the next send starts again from GetFileDetails.
                default:
                    _message = null;
                    LogEvent(msg);

                    ReQueue();
                    return true;
            }
        }

        /// <summary>
        /// command to transmit. asks for the datacentre details of the item first
        /// sets the _file and _changelog fields
        /// </summary>
        public override Message Message
        {
            get
            {
                if (_message == null)
                {
                    var fileData = _usersession.MetadataHandler.LoadFileData(this._fileid);

                    // Returns null, so nothing is sent, when there is no local record or it is
                    // marked deleted.
                    if ((fileData == null) || (fileData.Deleted))
                        return null;

                    // Without a Create entry in the change log, the item is not treated as new. A
                    // down-sync update of the same type is queued in its place, and no request is
                    // sent.
                    if (!fileData.ChangeLogContains(ChangeType.Create))
                    {
                        if (fileData.Type == FileType.File)
                            Transmit(new DownSyncFileUpdateObject(_usersession, new FileId(fileData.Id, fileData.Backup)));
                        else
                            Transmit(new DownSyncFolderUpdateObject(_usersession, new FileId(fileData.Id, fileData.Backup)));

                        return null;
                    }

                    _file = BuildFileItem(fileData);

                    // A DeletedDate other than DateTime.MinValue marks the item as deleted. This
                    // MinValue test is used the same way throughout the class.
                    if ((_file == null) || (_file.DeletedDate != DateTime.MinValue))
                        return null;

                    _changelog = (Change[])fileData.ChangeLog.Clone();

                    // The query carries id, parent id and name. Its FileDetails reply may hold
                    // zero, one or several files, and FileDetails deals with each count.
                    _message = new Message(MessageCode.GetFileDetails, new FileId(this._fileid, _file.ParentId, _file.Name, this.IsBackup));
                }

                return _message;
            }
        }

        /// <summary>
        /// gets the string with file name for display uses
        /// </summary>
        public override string DisplayName
        {
            get
            {
                // Stays null until the getter or a handler has built _file.
                return _file == null ? null : String.Format(GetResourceString("Sync_CreatingFile"), _file.Name);
            }
        }

        /// <summary>
        /// is this an up or downsync?
        /// </summary>
        public override SyncDirection Direction
        {
            get
            {
                return SyncDirection.Up;
            }
        }

        /// <summary>
        /// process error
        /// </summary>
        /// <param name="reason"></param>
        public override void TransmissionFail(FailureReason reason, String message)
        {
            // Clearing the cache makes a retry rebuild the request, picking up any metadata change
            // since the failure.
            _message = null;

            base.TransmissionFail(reason, message);
        }

        /// <summary>
        /// With no data, the local item is given a new 32-hex-digit GUID and requeued, so creation
        /// is retried under that id. With data, the first server file is handed to a down-sync
        /// update.
        /// </summary>
        private bool FileExists(Message msg)
        {
            if (msg.Data.Length == 0)
            {
                var local = _usersession.MetadataHandler.LoadFileData(this._fileid);

                if ((local == null) || (local.Deleted))
                    return true;

                // ok, its actually a fairly rare one this one, but it prevents file changes referring to the wrong file id. its a bad one!
                string newfileid = Guid.NewGuid().ToString("N");
                _usersession.MetadataHandler.UpdateFileId(this._fileid, newfileid);
                this._fileid = newfileid;

                _message = null;

                ReQueue();
                return true;
            }

            var serverfile = new File(msg.Data[0]);
            SyncObject update = serverfile.Type == FileType.File ? (SyncObject)new DownSyncFileUpdateObject(_usersession, new FileId(serverfile.Id, serverfile.Backup)) : 
                                                                new DownSyncFolderUpdateObject(_usersession, new FileId(serverfile.Id, serverfile.Backup));

            // Morph is tried first with the server details. Only when it returns false is the
            // update queued as its own item.
            if (!Morph(update, new Message(MessageCode.FileDetails, serverfile)))
                Transmit(new SyncItem(update), true);

            return true;
        }

        /// <summary>
        /// The server has no such item, so an InsertFile request is built. Returning false leaves
        /// that new request in _message.
        /// </summary>
        private bool FileNotFound()
        {
            LogEvent("FileNotFound() - {0}", this._fileid);
            this.DetailsRetrieved();
            // Rebuilt from the id instead of reusing _file, so metadata changed since the query is
            // picked up.
            _file = BuildFileItem(this._fileid);
            if ((_file == null) || (_file.DeletedDate != DateTime.MinValue))
            {
                LogEvent("_file == null or is deleted");
                return true;
            }

            LogEvent("Sending InsertFile message");
            _message = new Message(MessageCode.InsertFile, _file);
            return false;
        }

        /// <summary>
        /// Resolves the server's matches for the item. With one file, the id match and the type
        /// decide. With several files, an id match wins, then any live file with another id, then a
        /// takeover.
        /// </summary>
        private bool FileDetails(Message msg)
        {
            File[] files = new File[msg.Data.Length];

            int c = 0;
            foreach (Byte[] b in msg.Data)
                files[c++] = new File(b);
                
            this.DetailsRetrieved();

            var local = _usersession.MetadataHandler.LoadFileData(this._fileid);
            // Stops if the local item was deleted while the query was in flight.
            if ((local == null) || (local.Deleted))
            {
                LogEvent("The client item has been deleted");
                return true;
            }

            if (files.Length == 1)
            {
                LogEvent("files.Length == 1");

                // Same id on both sides. If the types agree, the server details go to a down-sync
                // update. If they differ, ChangeId moves the local item to a fresh id.
                if (StringsMatch(files[0].Id, this._fileid))
                {
                    LogEvent("files[0].Id == _fileid ({0})", this._fileid);
                    if (local.Type == files[0].Type)
                    {
                        SyncObject update = local.Type == FileType.File ?    (SyncObject)new DownSyncFileUpdateObject(_usersession, new FileId(_file.Id, _file.Backup)) :
                                                                        (SyncObject)new DownSyncFolderUpdateObject(_usersession, new FileId(_file.Id, this._file.Backup));
                        if (!Morph(update, new Message(MessageCode.FileDetails, files[0])))
                            Transmit(new SyncItem(update));
                    }
                    else
                        ChangeId(local);
                }
                else
                {
                    var existingFileData = _usersession.MetadataHandler.LoadFileData(files[0].Id);
                    // The server item's id is not tracked locally. With the same type, this item
                    // takes it over. With a different type, the server item is down-synced.
                    if ((existingFileData == null) || (existingFileData.Deleted))
                    {
                        LogEvent("existingFileData == null ? {0} || existingFileData.Deleted ? {1}", existingFileData == null, existingFileData == null ? false : existingFileData.Deleted);

                        if (files[0].Type == _file.Type)
                        {
                            var fileData = _usersession.MetadataHandler.LoadFileData(this._fileid);
                            if ((fileData == null) || (fileData.Deleted))
                                return true;

                            return TakeOverItem(fileData, existingFileData, files[0]);
                        }
                        else
                        {
                            LogEvent("Downsyncing to resolve conflict");
                            SyncObject update = files[0].Type == FileType.File ?    (SyncObject)new DownSyncFileUpdateObject(_usersession, new FileId(files[0].Id, files[0].Backup)) :
                                                                                (SyncObject)new DownSyncFolderUpdateObject(_usersession, new FileId(files[0].Id, files[0].Backup));
                            if (!Morph(update, new Message(MessageCode.FileDetails, files[0])))
                                Transmit(new SyncItem(update));
                        }
                    }
                    else
                    {
                        // The server id already belongs to another live local record. That record
                        // is updated from the server, and this create is requeued.
                        LogEvent("Forcing a downsync");

                        SyncObject update = files[0].Type == FileType.File ?     (SyncObject)new DownSyncFileUpdateObject(_usersession, new FileId(files[0].Id, files[0].Backup)) :
                                                                              (SyncObject)new DownSyncFolderUpdateObject(_usersession, new FileId(files[0].Id, files[0].Backup));
                        if (!Morph(update, new Message(MessageCode.FileDetails, files[0])))
                            Transmit(new SyncItem(update));

                        _message = null;
                        ReQueue();
                    }
                }
            }
            else
            {
                File serverFile = null;

                foreach (File file in files)
                {
                    // The first file sharing _file's id is down-synced, and processing ends there.
                    if (StringsMatch(file.Id, _file.Id))
                    {
                        SyncObject update = file.Type == FileType.File ?     (SyncObject)new DownSyncFileUpdateObject(_usersession, new FileId(file.Id, file.Backup)) :
                                                                          (SyncObject)new DownSyncFolderUpdateObject(_usersession, new FileId(file.Id, file.Backup));
                        if (!Morph(update, new Message(MessageCode.FileDetails, file)))
                            Transmit(new SyncItem(update));

                        return true;
                    }

                    // Later live files overwrite earlier ones. Example: [A deleted, B live, C
                    // live], none matching _file.Id, leaves serverFile = C.
                    if (!StringsMatch(file.Id, _file.Id) && (file.DeletedDate == DateTime.MinValue))
                        serverFile = file;
                }

                if (serverFile != null)
                {
                    LogEvent("clashFile != null");

                    SyncObject update = serverFile.Type == FileType.File ?   (SyncObject)new DownSyncFileUpdateObject(_usersession, new FileId(serverFile.Id, serverFile.Backup)) :
                                                                          (SyncObject)new DownSyncFolderUpdateObject(_usersession, new FileId(serverFile.Id, serverFile.Backup));
                    if (!Morph(update, new Message(MessageCode.FileDetails, serverFile)))
                        Transmit(new SyncItem(update));

                    _message = null;

                    // Requeued through the synchronisation handler with the backup flag, after the
                    // clashing live item's update is queued.
                    _synchronisationHandler.ReQueue(new SyncItem(this), this.IsBackup);
                    return true;
                }

                File mergeWith = null;

                foreach (File file in files)
                    if (StringsMatch(file.Id, _file.Id))
                    {
                        mergeWith = file;
                        break;
                    }

                // With no file sharing _file's id, the first file returned is the merge target.
                if (mergeWith == null)
                {
                    LogEvent("serverFile == null");
                    mergeWith = files[0];
                }


                var fileData = _usersession.MetadataHandler.LoadFileData(_fileid);
                if ((fileData == null) || (fileData.Deleted))
                    return true;

                // A different id with a live local _file leads to a takeover with no existing
                // local record. Otherwise this branch compares types like the single-file case.
                if (!StringsMatch(mergeWith.Id, _file.Id) && (_file.DeletedDate == DateTime.MinValue))
                {
                    return TakeOverItem(fileData, null, mergeWith);
                }
                else
                {
                    if (local.Type == mergeWith.Type)
                    {
                        SyncObject update = _file.Type == FileType.File ? (SyncObject)new DownSyncFileUpdateObject(_usersession, new FileId(_file.Id, _file.Backup)) :
                                                                       (SyncObject)new DownSyncFolderUpdateObject(_usersession, new FileId(_file.Id, _file.Backup));
                        if (!Morph(update, new Message(MessageCode.FileDetails, mergeWith)))
                            Transmit(new SyncItem(update));
                    }
                    else
                        ChangeId(local);

                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// The server reports a change since the query. The request is rebuilt and the item
        /// requeued.
        /// </summary>
        private bool FileChanged()
        {
            LogEvent("FileChanged()");

            _message = null;

            ReQueue();
            return true;
        }

        private bool FileDetailsUpdated(Message msg)
        {
            File file = new File(msg.Data[0]);
            // When the server kept this object's id, the reply is handled exactly like
            // FileInserted.
            if (file.Id == this._fileid)
                return FileInserted(msg);

            LogEvent("FileDetailsUpdated() id: {0}. Name: {1}", file.Id, file.Name);

            var fileData = _usersession.MetadataHandler.LoadFileData(this._fileid);
            if ((fileData == null) || (fileData.Deleted))
            {
                LogEvent("Local filedata has been deleted, resetting message and requeuing");
                _message = null;
                ReQueue();
                return true;
            }

            // Local metadata is re-keyed to the server's id before it is reloaded under that id.
            _usersession.MetadataHandler.UpdateFileId(this._fileid, file.Id);
            var newFileData = _usersession.MetadataHandler.LoadFileData(file.Id);
            if (file.DataId > 0)
                newFileData.DataId = -1;

            // update local version of file rowversion!
            // and resolve the clientside changes (mostly likely a deletion in this context!)
            if (_file.Type != FileType.Folder)
            {
                if ((!newFileData.ChangeLogContains(ChangeType.Duplicate)) && newFileData.ChangeLogContains(ChangeType.Contents) && String.IsNullOrEmpty(newFileData.Hash))
                {
                    LogEvent("Requeuing hash as id has changed");

                    var hash = new FileContentsChangeObject(_usersession, newFileData.Id, newFileData.Path);
                    Transmit(new SyncItem(hash));
                }
                else if (newFileData.ChangeLogContains(ChangeType.Upload))
                {
                    LogEvent("Requeuing hash as id has changed");

                    var hash = new DirectUploadChangeObject(_usersession, newFileData.Id, newFileData.Path);
                    Transmit(new SyncItem(hash));
                }
                else if (newFileData.ChangeLogContains(ChangeType.Duplicate))
                {
                    LogEvent("Queuing Duplicate");
                    Transmit(new SyncItem(new FileDuplicateObject(_usersession, newFileData.Id, newFileData.Path)));
                }
            }

            // Server row version and share details are copied into the local record. The array is
            // cloned so the local record keeps its own copy.
            newFileData.RowVersion = (Byte[])file.RowVersion.Clone();
            newFileData.ShareId = file.ShareId;
            newFileData.ShareType = file.ShareType;

            // Every snapshot entry except Contents, Duplicate and Upload is marked processed, and
            // the change log is flagged dirty. Those three kinds are left to the objects queued
            // above.
            foreach (Change ch in _changelog)
            {
                if ((ch.Type != ChangeType.Contents) && (ch.Type != ChangeType.Duplicate) && (ch.Type != ChangeType.Upload))
                {
                    newFileData.MarkChangeLogDirty();
                    ch.Processed = true;
                }
            }

            _usersession.MetadataHandler.SaveFileData(newFileData);
            return true;
        }

        private bool FileInserted(Message msg)
        {
            File file = new File(msg.Data[0]);
            LogEvent("FileInserted() id: {0}. Name: {1}", file.Id, file.Name);

            // Loads by the id the server returned, then applies the same row version, share and
            // change-log bookkeeping as FileDetailsUpdated.
            var fileData = _usersession.MetadataHandler.LoadFileData(file.Id);
            fileData.RowVersion = (Byte[])file.RowVersion.Clone();
            fileData.ShareId = file.ShareId;
            fileData.ShareType = file.ShareType;

            foreach (Change ch in _changelog)
            {
                if ((ch.Type != ChangeType.Contents) && (ch.Type != ChangeType.Duplicate) && (ch.Type != ChangeType.Upload))
                {
                    fileData.MarkChangeLogDirty();
                    ch.Processed = true;
                }
            }

            _usersession.MetadataHandler.SaveFileData(fileData);
            return true;
        }

        private bool ParentNotFound(Message msg)
        {
            LogEvent("ParentNotFound()");
            _file = BuildFileItem(this._fileid);
            if ((_file == null) || (_file.DeletedDate != DateTime.MinValue))
            {
                LogEvent("ID {0} has been deleted, exiting", this._fileid);
                return true;
            }

            // The parent is null when the reply carries no data. After the overload runs, the
            // request is rebuilt and the item requeued.
            File parent = msg.Data.Length > 0 ? new File(msg.Data[0]) : null;
            ParentNotFound(parent, this._fileid);
            _message = null;
            ReQueue(); 
            return true;
        }

        private void ChangeId(GardaliaFileData local)
        {
            LogEvent("Server item has the same id but a different type, changing id");

            // A new id is assigned. UpdateFileId runs while _fileid still holds the old id, and
            // the record is then saved under the new one.
            local.Id = Guid.NewGuid().ToString("N");
            _usersession.MetadataHandler.UpdateFileId(_fileid, local.Id);
            _usersession.MetadataHandler.SaveFileData(local);
            _fileid = local.Id;

            _message = null;
            ReQueue();
        }

        private bool TakeOverItem(GardaliaFileData fileData, GardaliaFileData existingFileData, File serverFile)
        {
            // A local duplicate cannot take over a deleted server item, so it falls back to
            // inserting. If the server item is live, that item is down-synced.
            if ((serverFile.DeletedDate != DateTime.MinValue) && (fileData.Duplicate))
            {
                LogEvent("Cannot take over an id with a duplicate file");
                return FileNotFound();
            }
            else if ((serverFile.DeletedDate == DateTime.MinValue) && (fileData.Duplicate))
            {
                LogEvent("Cannot create a duplicate when a file already exists");

                SyncObject update = serverFile.Type == FileType.File ?   (SyncObject)new DownSyncFileUpdateObject(_usersession, new FileId(serverFile.Id, serverFile.Backup)) :
                                                                      (SyncObject)new DownSyncFolderUpdateObject(_usersession, new FileId(serverFile.Id, serverFile.Backup));
                if (!Morph(update, new Message(MessageCode.FileDetails, serverFile)))
                    Transmit(new SyncItem(update), true);

                return true;
            }
            else
            {
                // Stays true unless the server item is live, has DataId > 0, and the local record
                // is missing or has a different row version. Example: no existing record and
                // DataId 5 give false, so UpdateFileDetails is sent.
                bool acceptlatest = true;
                LogEvent("files[0].Type == _file.Type ({0})", _file.Type);

                // _file adopts the server's id, update time, row version and client, and is marked
                // live, so the request addresses the server item.
                _file.Id = serverFile.Id;
                _file.UpdateTime = serverFile.UpdateTime;
                _file.RowVersion = (Byte[])serverFile.RowVersion.Clone();
                _file.DeletedDate = DateTime.MinValue;
                _file.UpdatedByClientId = serverFile.UpdatedByClientId;

                if ( serverFile.DataId > 0   && serverFile.DeletedDate == DateTime.MinValue)
                    if ((existingFileData == null) || (!GardaliaFileData.RowVersionsMatch(existingFileData.RowVersion, serverFile.RowVersion)))
                        acceptlatest = false;

                LogEvent("Sending UpdateFileDetails message");
                // Returning false leaves this follow-up request in _message.
                _message = new Message(acceptlatest ? MessageCode.UpdateFileDetailsWithConflict : MessageCode.UpdateFileDetails, _file);
                return false;
            }
        }

		/// <summary>
		/// gets the name of the class - used in logging base call
		/// </summary>
		public override string LogName
		{
			get { return LOGNAME; }
		}
    }
}
