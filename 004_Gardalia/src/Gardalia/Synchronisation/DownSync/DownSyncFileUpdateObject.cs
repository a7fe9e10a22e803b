using System;
using Gardalia.Objects;
using Gardalia.Interfaces;
using Gardalia.Utilities;
using System.Collections.Generic;
using Gardalia.Synchronisation.DataTransfer;
using Gardalia.Synchronisation.DownSync;
using Gardalia.Synchronisation.LiveSync;
using Gardalia.Language;

namespace Gardalia.Synchronisation.DownSync
{
    /// <summary>
    /// Handles one server-side change notice for a single item. It fetches the server's details,
    /// compares them with local metadata, then either hands the work on to a create, delete or
    /// update object, changes local items, records a conflict, or sends a merged record back. A
    /// return of true from a handler ends this round. Handlers return false only after they have
    /// put a new request into _message.
    /// </summary>
    public class DownSyncFileUpdateObject : SyncObject
    {
        #region Constants

        private const string LOGNAME = "DownSyncFileUpdateObject";

        #endregion

        #region Variables

        private Message _message;
        private string _fileid;
        private GardaliaFileData _clientfile;
        private Gardalia.Objects.File _serverfile;
        internal string _displayname;
        private string _parentid;
        /// <summary>
        /// This makes the location-clash branches requeue once before they raise a
        /// SingleLocationClash. It is never reset, so the second pass for the same object always
        /// raises the conflict.
        /// </summary>
        private bool _requeued = false;
        /// <summary>
        /// When set, the normal update sends the client's own record to the server, carrying the
        /// server's row version, and skips building a composite.
        /// </summary>
        private bool _forceupdate = false;
        /// <summary>
        /// Starts as ReadWrite. FileDetails replaces it with the permission of the server item's
        /// root.
        /// </summary>
        private TeamFolderPermissions _rootPermission = TeamFolderPermissions.ReadWrite;

        #endregion

        #region Constructors

        public DownSyncFileUpdateObject(IUserSession session, FileId fileid)
            : base(session, fileid.Id)
        {
            _fileid = fileid.Id;
        }

        /// <summary>
        /// Leaves CheckParent false.
        /// </summary>
        public DownSyncFileUpdateObject(IUserSession session, FileId fileid, bool ForceUpdate) 
            : this(session, fileid, ForceUpdate, false)
        {
        }

        public DownSyncFileUpdateObject(IUserSession session, FileId fileid, bool ForceUpdate, bool checkParent)
            : this(session, fileid)
        {
            _forceupdate = ForceUpdate;
            CheckParent = checkParent;
        }

        #endregion

        #region Properties

        /// <summary>
        /// When true, and the update is taken from the server, the parent is looked up on the
        /// server first. A missing parent is queued for sync, and a deleted parent is handed to
        /// ParentNotFound.
        /// </summary>
        public bool CheckParent { get; set; }

        public override string DisplayName
        {
            get
            {
                // This stays null until FileDetails has read the server name with a root
                // permission other than None.
                return _displayname == null ? null : string.Format(GetResourceString("Sync_UpdatingFile"), _displayname);
            }
        }

        public override Message Message
        {
            get
            {
                // Built lazily. Handlers set _message to null so that the next send asks for fresh
                // file details, or they set it to an update request so that the next send pushes
                // that request.
                if (_message == null) _message = new Message(MessageCode.GetFileDetails, new FileId(_fileid, IsBackup));
                return _message;
            }
        }
        
        public override SyncDirection Direction
        {
            get
            {
                return SyncDirection.Down;
            }
        }

        #endregion

        #region Methods

        #region Implementation

        /// <summary>
        /// The base handler runs first, for every reply code, and only then does this method branch
        /// on the reply.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete (msg);

            switch (msg.Code)
            {
                case MessageCode.FileDetails:
                    return FileDetails(msg);
                case MessageCode.FileDetailsUpdated:
                    return FileDetailsUpdated(msg);
                case MessageCode.FileChanged:
                    return FileChanged();
                case MessageCode.ParentNotFound:
                    return ParentNotFound(msg);
                case MessageCode.CannotUndeleteFile:
                    // If details were never received, _serverfile is null and the item is treated
                    // as a file.
                    if (_serverfile == null || _serverfile.Type == FileType.File)
                        Transmit(new SyncItem(new DownSyncFileDeleteObject(_usersession, new FileId(_fileid, IsBackup))));
                    else
                        Transmit(new SyncItem(new DownSyncFolderDeleteObject(_usersession, new FileId(_fileid, IsBackup))));
                    // After the delete is queued, this object is requeued so that it runs again
                    // later.
                    ReQueue ();
                    return true;
                case MessageCode.FileNotFound:
                    return FileNotFound();
                default:
                    // For any unexpected reply, the pending request is dropped, so the retry
                    // starts again from GetFileDetails.
                    _message = null;
                    LogEvent(msg);
                    ReQueue();
                    return true;
            }
        }

        public override void TransmissionFail(FailureReason reason, string message)
        {
            // The request is cleared before the base failure handling runs, so a retry re-requests
            // the details and does not resend a stale update.
            _message = null;
            base.TransmissionFail(reason, message);
        }

        #endregion

        #region Message Methods

        /// <summary>
        /// The server has no record of this ID. Items that are missing locally or already deleted
        /// locally are ignored. Otherwise the create is either logged for the first time or queued
        /// for upload again.
        /// </summary>
        private bool FileNotFound()
        {
            LogEvent("File not found on server with ID {0}, queuing create", _fileid);

            // If we have this item in the metadata, just log the change and it will be fixed
            GardaliaFileData clItem = _usersession.MetadataHandler.LoadFileData(_fileid);
            if (clItem == null || clItem.Deleted)
                return true;

            if (!clItem.ChangeLogContains(ChangeType.Create))
            {
                // We don't have it in the changelog, so log the change. This will create the changelog entry and add the item it needs
                _usersession.MetadataHandler.LogChange(clItem, ChangeType.Create);
            }
            else
            {
                // We have it in our changelog, so the create probably failed to sync. Queue the upsync again
                Transmit(
                    (clItem.Type == FileType.File ? new SyncItem(new FileCreateObject(_usersession, _fileid)) : new SyncItem(new FolderCreateObject(_usersession, _fileid))));
            }

            return true;
        }

        /// <summary>
        /// This is the main reconciliation step. The order of the checks matters. The root item is
        /// skipped first, then missing local items are created, then server deletions are applied,
        /// then locally deleted items are handled, and only after that comes the normal update.
        /// </summary>
        private bool FileDetails(Message msg)
        {
            // Only the first record in the reply is used as the server copy.
            _serverfile = new Gardalia.Objects.File(msg.Data[0]);
            _clientfile = _usersession.MetadataHandler.LoadFileData(_fileid);

            LogEvent("FileDetails() _serverfile.Id = {0}, _clientfile.Id = {1}",
                _serverfile.Id,
                _clientfile == null ? "null" : _clientfile.Id);
            _rootPermission = _usersession.MetadataHandler.GetPermissionForRootId(_serverfile.RootId);
            if (_rootPermission != TeamFolderPermissions.None)
            {
                _displayname = _serverfile.Name;
                DetailsRetrieved();
            }

            // The sync root itself is never created, deleted or updated from here.
            if (_serverfile.Id == _usersession.MetadataHandler.RootId)
            {
                return true;
            }

            // The client doesn't have the file and it exists on the server. Downsync...
            if (_clientfile == null && _serverfile.DeletedDate == DateTime.MinValue)
            {
                LogEvent("File does not exist on the client, sending create");
                SyncObject newObject;
                if (_serverfile.Type == FileType.File)
                    newObject = new DownSyncFileCreateObject(_usersession, new FileId(_serverfile.Id, _serverfile.Backup));
                else
                    newObject = new DownSyncFolderCreateObject(_usersession, new FileId(_serverfile.Id, _serverfile.Backup));
                // Morph is tried first so that this queue slot can take on the create. The new
                // object is transmitted separately only when Morph returns false.
                if (!Morph(newObject, msg))
                {
                    Transmit(new SyncItem(newObject), true);
                }
                return true;
            }

            // If the server file is deleted, delete local copy
            if (_serverfile.DeletedDate != DateTime.MinValue)
            {
                LogEvent("The file has been deleted, sending delete");
                SyncObject newObject;
                if (_serverfile.Type == FileType.File)
                    newObject = new DownSyncFileDeleteObject(_usersession, new FileId(_serverfile.Id, _serverfile.Backup));
                else
                    newObject = new DownSyncFolderDeleteObject(_usersession, new FileId(_serverfile.Id, _serverfile.Backup));
                if (!Morph(newObject, msg))
                {
                    Transmit(new SyncItem(newObject), true);
                }
                return true;
            }

            //check for invalid teamfolder move
            if (_clientfile != null && !_clientfile.Deleted && !IsValidTeamFolder())
            {
                //the move was to a read only area but either create has not been sent
                //or local filesystem watcher has not noticed it so, delete the file
                if (_usersession.MetadataHandler.IsPathRetainedTeamFolder(_clientfile.Path))
                {
                    LogEvent("Skipping sync from retained folder");
                }
                else
                {
                    LogEvent("Deleting item being moved to invalid team folder");
                    // The item is removed here, and no delete is queued. A path under a
                    // retained team folder is left untouched.
                    _usersession.MetadataHandler.DeleteFileMetaData(_clientfile.Id, true, true);
                }
                return true;
            }

            if (_clientfile.Deleted)
            {
                if (!IsValidTeamFolder())
                {
                    LogEvent("Skipping update for a deleted client file");
                    return true;
                }

                LogEvent("The client file has been deleted");

                // The rowversions do match, we can update safely
                if (GardaliaFileData.RowVersionsMatch(_clientfile.RowVersion, _serverfile.RowVersion) || _clientfile.RowVersion.Length < 1)
                {
                    // There's a problem with updating deleted files so send a delete and requeue this
                    if (SendCount > 5)
                    {
                        LogEvent("Requeuing for the " + SendCount + "th time, queuing Live delete");
                        if (_clientfile.RowVersion.Length < 1)
                        {
                            // This will happen when the change log says there should be an Update but there's never been an Upsync for it to happen.
                            _clientfile.RowVersion = new byte[8];
                            _serverfile.RowVersion.CopyTo(_clientfile.RowVersion, 0);
                            _usersession.MetadataHandler.SaveFileData(_clientfile);
                        }
                        SyncObject syncItem;
                        if (_clientfile.Type == FileType.File)
                            syncItem = new SyncItem(new Synchronisation.LiveSync.FileDeleteObject(_usersession, _clientfile.Id));
                        else
                            syncItem = new SyncItem(new Synchronisation.LiveSync.FolderDeleteObject(_usersession, _clientfile.Id));
                        // The queued delete must target the same store, backup or not, as the
                        // local item.
                        syncItem.IsBackup = _clientfile.Backup;

                        // The file will still have to be synced down to get the correct data...
                        Transmit(syncItem, true);
                    }
                    // Later GetFileDetails requests from this object follow the local item's
                    // backup flag.
                    IsBackup = _clientfile.Backup;
                    ReQueue();
                    return true;
                }

                // This looks for any local item that already sits at the server's parent and name.
                // A hit on the same ID is treated as free space.
                GardaliaFileData existingFile = _usersession.MetadataHandler.GetMetadataByParentIdAndName(_serverfile.ParentId, _serverfile.Name);
                if (existingFile == null || existingFile.Id == _serverfile.Id)
                {
                    LogEvent("existingFile == null");

                    // Check that the parent exists
                    GardaliaFileData parentItem = _usersession.MetadataHandler.LoadFileData(_serverfile.ParentId);

                    if (parentItem == null || parentItem.Deleted)
                    {
                        LogEvent("parentItem == null");

                        // The parent item doesn't exist, requeue and queue a parent create
                        if (!PriorityQueued)
                            ReQueuePriority();
                        else
                            ReQueue();

                        Transmit(
                            new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(_serverfile.ParentId, _serverfile.Backup), true)),
                            true);
                    }
                    else
                    {
                        // Create a new item
                        _usersession.FileSystem.ReleaseUnusedFiles();
                        LogEvent("Creating new filesystem object {0} ({1}) at {2}", _serverfile.Name, _serverfile.Id, _serverfile.ParentId);
                        _usersession.MetadataHandler.CreateNewFilesystemObject(_serverfile, _serverfile.Type == FileType.File);

                        // Downloads are not queued while presync runs. The new metadata is
                        // reloaded because CreateNewFilesystemObject may have placed the item in a
                        // deleted folder.
                        if (_serverfile.Type == FileType.File && !_usersession.IsPresyncing)
                        {
                            // Queue the download of a file
                            GardaliaFileData newfile = _usersession.MetadataHandler.LoadFileData(_serverfile.Id);
                            // this check is to avoid transferring files in the deleted folder (into the bin folder).
                            if (!newfile.Deleted && _usersession.MetadataHandler.ShouldTransfer(newfile))
                                QueueDownload(new FileDownloadObject(_usersession, newfile));
                        }
                    }

                    return true;
                }

                // Another local item, one not yet uploaded, is sitting at the server's location.
                if (existingFile.ChangeLogContains(ChangeType.Create))
                {
                    LogEvent("ChangeLog contains Create");

                    // There's a clash for a deleted file, so we need some different logic here
                    // This happens when the item already exists on the client and has been deleted on the server
                    if (existingFile.Type == _serverfile.Type &&
                        !existingFile.Duplicate)
                    {
                        // The files are of the same type, so see if there's a real conflict
                        LogEvent("Files are of the same type");

                        // Build the composite to send to the server
                        _clientfile = existingFile;
                        Gardalia.Objects.File composite = CreateCompositeFile(BuildFileItem(existingFile), _serverfile, existingFile.ChangeLog);
                        // A null composite means the changes could not be merged. Nothing is sent
                        // for it.
                        if (composite == null)
                        {
                            // We have a conflict
                            LogEvent("We have a conflict");
                            return true;
                        }
                        else
                        {
                            LogEvent("Sending update message");

                            // Send the update message to the server
                            _parentid = composite.ParentId;
                            _message = new Message(MessageCode.UpdateFileDetailsTakeID, composite);
                        }

                        // The request in _message has replaced the details request and is sent
                        // next.
                        return false;
                    }
                    else
                    {
                        // A duplicate item, or a file against folder mismatch, is recorded as a
                        // conflict and is not merged.
                        ConflictType confType = existingFile.Duplicate ? ConflictType.DuplicateTypeClash : ConflictType.TypeClash;
                        LogEvent(existingFile.Duplicate ? "Exsisting file is a duplicate" : "We have a 'Type' conflict");

                        // There is a clash, mark as such
                        Message msgClientPath = GetAdditionalData(new Message(MessageCode.GetPathFromId, new FileId(_serverfile.Id, _serverfile.Backup)));
                        // The server path is optional. Without it, the server side of the conflict
                        // carries an empty path.
                        if (msgClientPath != null && msgClientPath.Code == MessageCode.FilePath)
                        {
                            FilePath fP = new FilePath(msgClientPath.Data[0]);
                            AddConflict(new ConflictFile(existingFile), new ConflictFile(_serverfile, fP.Path), confType, existingFile.ChangeLog);
                        }
                        else
                        {
                            AddConflict(new ConflictFile(existingFile), new ConflictFile(_serverfile, string.Empty), confType, existingFile.ChangeLog);
                        }
                    }

                    return true;
                }
                

                // It's already in the client list, but has been deleted
                // This normally happens from older clients that delete files locally and just expect the
                // deleted item to sync without sending the update through. We just need to update the file on
                // the client and it will be deleted later through the normal structures
                if (existingFile.Id == _serverfile.Id)
                {
                    LogEvent("File marked as deleted but still has metadata, checking for physical item");
                    if (_usersession.SystemTools.UnicodePathTools.FileExists(existingFile.FullDataPath) ||
                        _usersession.SystemTools.UnicodePathTools.DirectoryExists(existingFile.FullDataPath))
                    {
                        existingFile.Deleted = false;
                        _usersession.MetadataHandler.SaveFileDataReal(existingFile);
                    }
                    else
                    {
                        LogEvent("Physical file does not exist, Integrity check is required");
                    }

                    return true;
                }

                // If the client item has been deleted but it's been moved on the server
                Message exFileDetails = GetAdditionalData(new Message(MessageCode.GetFileDetails, new Gardalia.Objects.FileId(existingFile.Id, existingFile.Backup)));
                if (exFileDetails != null && exFileDetails.Code == MessageCode.FileDetails)
                {
                    Gardalia.Objects.File serverFile = null;
                    // original server file could have been deleted. Instead of using 0 (ever?), we shlud look for at least one good server file.
                    foreach (byte[] dataArray in exFileDetails.Data)
                    {
                        serverFile = new Gardalia.Objects.File(dataArray);
                        if (serverFile.DeletedDate == DateTime.MinValue)
                        {
                            break;
                        }
                        serverFile = null;
                    }

                    if (serverFile == null)
                    {
                        LogEvent("Item is marked as deleted on the server but undelete will fail as an item exists, conflict");
                        // There is a conflict here, barf out the object with a note
                        AddConflict(
                            new ConflictFile(existingFile), 
                            new ConflictFile(_serverfile, string.Empty), 
                            ConflictType.LocationClash, 
                            existingFile.ChangeLog);
                        return true;
                    }

                    // Create a composite item first
                    LogEvent("Physical file exists locally and on the server, checking for changes");
                    Gardalia.Objects.File sf = serverFile;
                    // The server copy is merged with local structure changes only when there are
                    // any. Otherwise the server copy is used as it is.
                    if (existingFile.HasStructureChanged)
                    {
                        LogEvent("Existing file has changed, create a composite");
                        sf = CreateCompositeFile(BuildFileItem(existingFile), serverFile, existingFile.ChangeLog);
                    }
                    if (sf == null)
                    {
                        LogEvent("Existing composite is null, we have a composite");
                        return true;
                    }

                    // The occupying item would still end up at this item's location, so undeleting
                    // this item cannot succeed.
                    if (StringsMatch(sf.ParentId, _serverfile.ParentId) && StringsMatch(sf.Name, _serverfile.Name))
                    {
                        LogEvent("Existing composite matches server item, undelete will fail, forcing conflict");

                        // This is an item clash, mark it as such
                        Message msgClientPath = GetAdditionalData(new Message(MessageCode.GetPathFromId, new FileId(_serverfile.Id, _serverfile.Backup)));
                        if (msgClientPath != null && msgClientPath.Code == MessageCode.FilePath)
                        {
                            FilePath fPath = new FilePath(msgClientPath.Data[0]);

                            AddConflict(
                                new ConflictFile(sf, fPath.Path),
                                new ConflictFile(_serverfile, fPath.Path),
                                ConflictType.LocationClash,
                                existingFile.ChangeLog);
                        }
                        else
                        {
                            AddConflict(
                                new ConflictFile(sf, string.Empty),
                                new ConflictFile(_serverfile, string.Empty),
                                ConflictType.LocationClash,
                                existingFile.ChangeLog);
                        }

                        return true;
                    }
                }

                LogEvent("File does not exist, requeuing");

                // We're in a situation here where the file may have been moved, so just requeue it
                // so any other changes to other files will get sent up. The Undelete message will create a 
                // composite of the item when it sends the message
                if (existingFile.Type == FileType.File)
                    Transmit(new SyncItem(new DownSyncFileUpdateObject(_usersession, new Gardalia.Objects.FileId(existingFile.Id, existingFile.Backup))), false);
                else
                    Transmit(new SyncItem(new DownSyncFolderUpdateObject(_usersession, new Gardalia.Objects.FileId(existingFile.Id, existingFile.Backup))), false);
                ReQueue();

                // Don't send any messages, though. This will fail to work because the server hasn't got VALID RowVersion at this point
                return true;
            }

            bool update = false;
            // Normal update
            Gardalia.Objects.File composite2 = _serverfile;
            // This is the client's view of the item in server form. Its parent and name are
            // compared with the server's below.
            Gardalia.Objects.File serverItem = BuildFileItem(_clientfile);

            if (_forceupdate)
            {
                // We just want to update the server and don't want composites etc.
                composite2 = serverItem;
                // The row version is cloned so that the outgoing record does not share its array
                // with _serverfile.
                composite2.RowVersion = (byte[])(_serverfile.RowVersion.Clone());
                update = true;
            }
            else if (_clientfile.HasStructureChanged && !_forceupdate && IsValidTeamFolder())
            {
                // The client file has changed, so create a composite
                LogEvent("ChangeLog.HasChanged, creating composite");
                composite2 = CreateCompositeFile(BuildFileItem(_clientfile), _serverfile, _clientfile.ChangeLog);
                update = true;
            }

            // If we get a null at this point, there is a problem
            if (composite2 == null)
            {
                LogEvent("composite == null, We have a conflict");
                return true;
            }

            LogEvent("We have a composite item");

            // If we have a composite, check paths
            if (!StringsMatch(serverItem.ParentId, _serverfile.ParentId) || !StringsMatch(serverItem.Name, _serverfile.Name))
            {
                LogEvent("The item has a different name or different location");
                // The merge kept the client's location. The code then checks whether another
                // server item holds that spot.
                if (StringsMatch(composite2.Name, serverItem.Name) && StringsMatch(composite2.ParentId, serverItem.ParentId))
                {
                    LogEvent("The item matches the client location");

                    // Here we have a conflict that was previously resolved, just request
                    // any sub files to show up on the server
                    Message getFilesMessage = GetAdditionalData(new Message(
                        MessageCode.GetFileDetails,
                        new Gardalia.Objects.FileId(composite2.ParentId,composite2.Name, composite2.Backup)));

                    if (getFilesMessage == null)
                    {
                        LogEvent("additionalData == null");
                        ReQueue();
                        return true;
                    }

                    Gardalia.Objects.File serverFile = null;
                    // original server file could have been deleted. Instead of using 0 (ever?), we shlud look for at least one good server file.
                    if (getFilesMessage.Code == MessageCode.FileDetails)
                    {
                        for (int i = 0; i < getFilesMessage.Data.Length; ++i)
                        {
                            serverFile = new Gardalia.Objects.File(getFilesMessage.Data[i]);
                            if (serverFile.DeletedDate == DateTime.MinValue)
                            {
                                break;
                            }
                            serverFile = null;
                        }
                    }
                    

                    // Nothing live occupies the client's location on the server, so this item can
                    // move there.
                    if (serverFile == null)
                    {
                        LogEvent("serverFile == null");
                        if (!update)
                        {
                            LogEvent("Updating client item");
                            UpdateClientItem(_serverfile);
                        }

                        LogEvent("Updating server");
                        _parentid = composite2.ParentId;
                        // When the change log holds a contents change, the request also carries
                        // the contents.
                        _message = new Message(_clientfile.ChangeLogContains(ChangeType.Contents) ? MessageCode.UpdateFileContentsAndDetails : MessageCode.UpdateFileDetails, composite2);
                        // When update is true, false is returned and the new request goes out.
                        // When update is false, the local item has already been changed from the
                        // server.
                        return !update;
                    }

                    // There is a location clash
                    GardaliaFileData myclientfile = _usersession.MetadataHandler.LoadFileData(serverFile.Id);
                    // This is the local record for the server item that occupies the spot.
                    if (myclientfile == null)
                    {
                        LogEvent("existingClientFile == null");
                        // There's an existing server file and no client metadata, undelete wil; fail
                        Message msgClientPath = GetAdditionalData(new Message(MessageCode.GetPathFromId, new FileId(serverFile.Id, serverFile.Backup)));
                        if (msgClientPath != null && msgClientPath.Code == MessageCode.FilePath)
                        {
                            FilePath fP = new FilePath(msgClientPath.Data[0]);

                            AddConflict(
                                new ConflictFile(composite2, fP.Path), 
                                new ConflictFile(serverFile, fP.Path), 
                                ConflictType.LocationClash,
                                _clientfile.ChangeLog);
                        }
                        else
                        {
                            AddConflict(
                                new ConflictFile(composite2, string.Empty), 
                                new ConflictFile(serverFile, string.Empty), 
                                ConflictType.LocationClash, 
                                _clientfile.ChangeLog);
                        }

                        return true;
                    }

                    // Server vs client Actions
                    if (myclientfile.Deleted)
                    {
                        // This file was deleted, so resolve it
                        if (GardaliaFileData.RowVersionsMatch(myclientfile.RowVersion, serverFile.RowVersion))
                        {
                            // The changelog should remain - in case uspync fails later
                            ReQueue();
                            return true;
                        }

                        SyncObject downSyncFile = serverFile.Type == FileType.File ? new SyncItem(new DownSyncFileUpdateObject(_usersession,new FileId(serverFile.Id, serverFile.Backup))) : new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(serverFile.Id, serverFile.Backup)));
                        ReQueue();
                        Transmit(downSyncFile, false);
                        return true;
                    }

                    Gardalia.Objects.File newComposite = serverFile;
                    if (myclientfile.HasChanged && !myclientfile.Deleted)
                    {
                        LogEvent("existingClientFile.HasChanged == true");
                        update = true;
                        // Create a composite
                        newComposite = CreateCompositeFile(BuildFileItem(myclientfile), serverFile, myclientfile.ChangeLog);
                    }

                    if (newComposite == null)
                    {
                        LogEvent("newComposite == null, we have a conflict");
                        // We shouldn't hit this except in an incorrect conflict resolution state
                        return true;
                    }

                    // If the new composite matches the existing composite (ie. the item has been restored)
                    if (StringsMatch(newComposite.Name, composite2.Name) && StringsMatch(newComposite.ParentId, composite2.ParentId))
                    {
                        LogEvent("newComposite.Name == composite.Name ({0}) && newComposite.ParentId == composite.ParentId ({1})", newComposite.Name, newComposite.Id);
                        // The client restored a Location Clash on the client after the last sync
                        AddConflict(
                            new ConflictFile(composite2, string.Empty),
                            new ConflictFile(newComposite, string.Empty),
                            ConflictType.LocationClash,
                            _clientfile.ChangeLog);
                    }
                    else if (StringsMatch(newComposite.ParentId, _serverfile.ParentId) && StringsMatch(newComposite.Name, _serverfile.Name))
                    {
                        // Now we have a trickier one.
                        // The client item has been moved to the existing server item.
                        bool reque = false;
                        LogEvent("newComposite.Name == _serverfile.Name ({0}) && newComposite.ParentId == _serverfile.Id ({1})", newComposite.Name, newComposite.ParentId);
                        GardaliaFileData compositeParent = _usersession.MetadataHandler.LoadFileData(composite2.ParentId);
                        GardaliaFileData newCompositeParent = _usersession.MetadataHandler.LoadFileData(newComposite.ParentId);

                        // Both parent folders must exist in metadata and on disk before the swap.
                        // Each missing parent is queued for creation, but this object is requeued
                        // only once.
                        if (compositeParent == null || compositeParent.Deleted || !_usersession.MetadataHandler.PhysicalItemExists(compositeParent))
                        {
                            // Queue DownSyncFolderCreate for composite2's parent
                            LogEvent("compositeParent does not exist");
                            if (!PriorityQueued)
                                ReQueuePriority();
                            else
                                ReQueue();

                            Transmit(
                                new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(composite2.ParentId, composite2.Backup), true)),
                                true);
                            reque = true;
                        }

                        // Queue DownSyncFolderCreate for newComposite's parent
                        if (newCompositeParent == null || newCompositeParent.Deleted || !_usersession.MetadataHandler.PhysicalItemExists(newCompositeParent))
                        {
                            LogEvent("newCompositeParent does not exist");
                            if (!reque)
                            {
                                LogEvent("ReQueuePriority()");
                                if (!PriorityQueued)
                                    ReQueuePriority();
                                else
                                    ReQueue();
                            }

                            Transmit(
                                new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(newComposite.ParentId, newComposite.Backup), true)),
                                true);
                            reque = true;
                        }

                        if (reque)
                        { 
                            LogEvent("ReQueued, returning true");
                            return true;
                        }
                        // Process
                        if (!update)
                        {
                            _usersession.FileSystem.ReleaseUnusedFiles();
                            LogEvent("Switching file locations {0} to {1}", composite2.Id, newComposite.Id);
                            // When the server copy was not changed, both local items are moved
                            // before the paired update is sent.
                            UpdateClientItems(composite2, newComposite);
                        }

                        LogEvent("Sending UpdateFileDetails message");
                        _parentid = composite2.ParentId;
                        // Both records go in one request so that the server applies the swap as a
                        // single change.
                        _message = new Message(MessageCode.UpdateMultipleFiles, composite2, newComposite);
                        return !update;
                    }
                    // It's our first time, let this skip to the next to generate a conflict
                    else if (!_requeued)
                    {
                        _requeued = true;

                        // Requeue this to let other things run first
                        LogEvent("Requeuing to allow other items to sync first");
                        ReQueue();
                        return true;
                    }
                    else
                    {
                        LogEvent("Raising this as a conflict");
                        AddConflict(
                            new ConflictFile(newComposite, ""),
                            null,
                            ConflictType.SingleLocationClash,
                            myclientfile.ChangeLog);
                        ReQueue();
                        return true;
                    }
                }

                // The merged result keeps the server's location, so only details other than
                // location change.
                if (StringsMatch(composite2.Name, _serverfile.Name) && StringsMatch(composite2.ParentId, _serverfile.ParentId))
                {
                    // Were updating, the composite is a straight file
                    LogEvent("composite.Name == _serverfile.Name ({0}) && composite.ParentId == _serverfile.ParentId ({1})", composite2.Name, composite2.ParentId);
                    // This finds any local item already at that location.
                    GardaliaFileData mclientfile = _usersession.MetadataHandler.GetMetadataByParentIdAndName(composite2.ParentId, composite2.Name);

                    if (mclientfile == null)
                    {
                        LogEvent("existingClientFile == null");
                        // This is a new name for the server, mark it as a new one
                        GardaliaFileData compositeParent = _usersession.MetadataHandler.LoadFileData(composite2.ParentId);
                        // Could be WAY of the mark. The parent folder might never been restored.
                        if (compositeParent == null || compositeParent.Deleted || !_usersession.MetadataHandler.PhysicalItemExists(compositeParent))
                        {
                            // On the third or a later pass, the send count is reset and no parent
                            // create is queued again. That lets the items in the folder resync and
                            // bring the folder back.
                            if (SendCount > 2)
                            {
                                //this happens when parent folder restore fails on the server but upsync
                                //all items in the folder need to be resynced again to establish the folder in all devices.
                                ReQueue();
                                ResetSendCount();
                            }
                            else
                            {
                                // The third argument calls PhysicalItemExists only when a live
                                // parent record exists.
                                LogEvent("parentData == null - {0}, PhysicalItemExists({1}) - {2}", 
                                       compositeParent == null,
                                       compositeParent == null || compositeParent.Deleted ? "null" : compositeParent.Path,
                                       compositeParent == null || compositeParent.Deleted ? false : _usersession.MetadataHandler.PhysicalItemExists(compositeParent));
                                
                                if (!PriorityQueued)
                                    ReQueuePriority();
                                else
                                    ReQueue();

                                Transmit(
                                    new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(composite2.ParentId, composite2.Backup), true)),
                                    true);
                            }
                            return true;
                        }

                        if (!update)
                        {
                            LogEvent("Updating client item");
                            UpdateClientItem(composite2);
                        }

                        LogEvent("Sending UpdateFileDetails message");
                        _parentid = composite2.ParentId;
                        _message = new Message(_clientfile.ChangeLogContains(ChangeType.Contents) ? MessageCode.UpdateFileContentsAndDetails : MessageCode.UpdateFileDetails, composite2);
                        return !update;
                    }

                    // Check the FileDetails for the serverfile
                    Message serverMsg = GetAdditionalData(new Message(
                        MessageCode.GetFileDetails,
                        new Gardalia.Objects.FileId(mclientfile.Id, mclientfile.Backup)));

                    if (serverMsg == null)
                    {
                        LogEvent("additionalData == null, this is a problem");
                        ReQueue();
                        return true;
                    }
                    // An empty reply is treated as no server file. The reply code is not checked
                    // here.
                    Gardalia.Objects.File serverFile = (serverMsg.Data.Length == 0) ? null : new Gardalia.Objects.File(serverMsg.Data[0]);
                    if (serverFile == null)
                    {
                        LogEvent("serverFile == null");
                        // This file has been created locally and the server doesn't have this in the metadata.
                        // This can happen from old, legacy issues where the file fails to sync, but not in the normal course
                        // so, we throw up an existing file conflict
                        Message msgClientPath = GetAdditionalData(new Message(
                            MessageCode.GetPathFromId,
                            new FileId(composite2.Id, composite2.Backup)));
                        if (msgClientPath == null || msgClientPath.Data.Length == 0)
                        {
                            LogEvent("getServerPath == null - {0}, getServerPath.Data.Length == {1}", 
                                    msgClientPath == null, 
                                    msgClientPath == null ? 0 : msgClientPath.Data.Length);
                            AddConflict(
                                new ConflictFile(mclientfile),
                                new ConflictFile(composite2, string.Empty),
                                ConflictType.LocationClash,
                                mclientfile.ChangeLog);
                        }
                        else
                        {
                            FilePath clientPath = new FilePath(msgClientPath.Data[0]);
                            LogEvent("LocationClash conflict");

                            AddConflict(
                                new ConflictFile(mclientfile),
                                new ConflictFile(composite2, clientPath.Path),
                                ConflictType.LocationClash,
                                mclientfile.ChangeLog);
                        }

                        return true;
                    }

                    // If the file did exist but is deleted
                    if (serverFile.DeletedDate != DateTime.MinValue && !mclientfile.HasChanged)
                    {
                        SyncObject downSyncFileObject = serverFile.Type == FileType.File ? new SyncItem(new DownSyncFileUpdateObject(_usersession, new Gardalia.Objects.FileId(serverFile.Id, serverFile.Backup))) : new SyncItem(new DownSyncFolderUpdateObject(_usersession, new Gardalia.Objects.FileId(serverFile.Id, serverFile.Backup)));
                        if (!PriorityQueued)
                            ReQueuePriority();
                        else
                            ReQueue();

                        Transmit(downSyncFileObject, true);
                        return true;
                    }

                    Gardalia.Objects.File newComposite = serverFile;
                    if (mclientfile.HasChanged)
                    {
                        LogEvent("existingClientFile.HasChanged == true");
                        newComposite = CreateCompositeFile(BuildFileItem(mclientfile), serverFile, mclientfile.ChangeLog);
                        update = true;
                    }

                    if (newComposite == null)
                    {
                        LogEvent("newComposite == null, this is a conflict");
                        return true;
                    }

                    // If the new composite resolved locally matches the existing one
                    if (StringsMatch(newComposite.ParentId, composite2.ParentId) && StringsMatch(newComposite.Name, composite2.Name))
                    {
                        LogEvent("newComposite.ParentId == composite.ParentId - {0}, newComposite.Name == composite.Name - {1}. LocationClash conflict",
                            newComposite.ParentId,
                            newComposite.Name);
                        AddConflict(
                            new ConflictFile(composite2, string.Empty),
                            new ConflictFile(newComposite, string.Empty),
                            ConflictType.LocationClash,
                            _clientfile.ChangeLog);
                    }
                    else if (StringsMatch(newComposite.ParentId, _clientfile.ParentId) && StringsMatch(newComposite.Name, _clientfile.FileName))
                    {
                        // The item has been moved on the client and there is an existing item on the server
                        // So, just ignore the item on the server
                        LogEvent("newComposite.ParentId == _clientfile.ParentId && newComposite.Name == _clientfile.FileName");
                        bool reque = false;
                        GardaliaFileData compositeParent = _usersession.MetadataHandler.LoadFileData(composite2.ParentId);
                        GardaliaFileData newCompositeParent = _usersession.MetadataHandler.LoadFileData(newComposite.ParentId);

                        if (compositeParent == null || compositeParent.Deleted || !_usersession.MetadataHandler.PhysicalItemExists(compositeParent))
                        {
                            // Queue DownSyncFolderCreate for composite2's parent
                            LogEvent("compositeParent does not exist");
                            if (!PriorityQueued)
                                ReQueuePriority();
                            else
                                ReQueue();

                            Transmit(
                                new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(composite2.ParentId, composite2.Backup), true)),
                                true);
                            reque = true;
                        }

                        // Queue DownSyncFolderCreate for newComposite's parent
                        if (newCompositeParent == null || newCompositeParent.Deleted || !_usersession.MetadataHandler.PhysicalItemExists(newCompositeParent))
                        {
                            LogEvent("newCompositeParent does not exist");
                            if (!reque)
                            {
                                LogEvent("ReQueuePriority()");
                                if (!PriorityQueued)
                                    ReQueuePriority();
                                else
                                    ReQueue();
                            }

                            LogEvent("Sending DownSync for {0}", newComposite.ParentId);

                            Transmit(
                                new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(newComposite.ParentId, newComposite.Backup), true)),
                                true);
                            reque = true;
                        }

                        if (reque)
                        { 
                            LogEvent("Item requeued, returning true");
                            return true;
                        }
                        //Process
                        if (!update)
                        {
                            LogEvent("Switching file locations from {0} to {1}", composite2.Id, newComposite.Id);
                            UpdateClientItems(composite2, newComposite);
                        }

                        LogEvent("Updating file details");
                        _parentid = composite2.ParentId;
                        _message = new Message(MessageCode.UpdateMultipleFiles, composite2, newComposite);
                        return !update;
                    }
                    // It's our first time, let this skip to the next to generate a conflict
                    else if (!_requeued)
                    {
                        _requeued = true;

                        // Requeue this to let other things run first
                        LogEvent("ReQueuing");
                        ReQueue();
                        return true;
                    }
                    else
                    {
                        LogEvent("Forcing a conflict");
                        AddConflict(
                            new ConflictFile(newComposite, ""),
                            null,
                            ConflictType.SingleLocationClash,
                            mclientfile.ChangeLog);
                        ReQueue();
                        return true;
                    }
                }

                // The item we've requested a change for was on the client but has been deleted on the server
                Message tmpServerMsg = GetAdditionalData(new Message(
                    MessageCode.GetFileDetails,
                    new Gardalia.Objects.FileId(composite2.ParentId, composite2.Name, composite2.Backup)));
                if (tmpServerMsg == null)
                {
                    // Bail out
                    ReQueue();
                    return true;
                }

                GardaliaFileData mclientfile2 = _usersession.MetadataHandler.GetMetadataByParentIdAndName(composite2.ParentId, composite2.Name);
                Gardalia.Objects.File serverFile2 = null;
                for (int i = 0; i < tmpServerMsg.Data.Length; ++i)
                {
                    serverFile2 = new Gardalia.Objects.File(tmpServerMsg.Data[i]);
                    if (serverFile2.DeletedDate == DateTime.MinValue)
                    {
                        break;
                    }
                    serverFile2 = null;
                }
                
                // Nothing is there, locally or on the server, so the item can move as soon as its
                // parent exists.
                if (mclientfile2 == null && serverFile2 == null)
                {
                    LogEvent("existingClient == null && serverItem == null");
                    GardaliaFileData parentData = _usersession.MetadataHandler.LoadFileData(composite2.ParentId);

                    if (parentData == null || parentData.Deleted || !_usersession.MetadataHandler.PhysicalItemExists(parentData))
                    {
                        LogEvent(parentData == null ? 
                                    "Parent is null" : parentData.Deleted ? 
                                    "Parent is deleted" : "Physical item does not exist");
                        if (!PriorityQueued)
                            ReQueuePriority();
                        else
                            ReQueue();

                        Transmit(
                            new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(composite2.ParentId, composite2.Backup), true)),
                            true);

                        return true;
                    }

                    // This is straight and simple, the filesystem object does not exist on the client or the server so
                    // go ahead and sync it down
                    if (!update)
                    {
                        LogEvent("Updating client item");
                        UpdateClientItem(composite2);
                    }

                    // Update with the server
                    LogEvent("Sending UpdateFileDetails");
                    _parentid = composite2.ParentId;
                    _message = new Message(_clientfile.ChangeLogContains(ChangeType.Contents) ? MessageCode.UpdateFileContentsAndDetails : MessageCode.UpdateFileDetails, composite2);
                    return !update;
                }
                if (mclientfile2 == null)
                {
                    LogEvent("existingClient == null && serverItem != null");
                    // The server has a record at that spot, but no live one.
                    if (serverFile2.DeletedDate != DateTime.MinValue)
                    {
                        // The file exists on the server, but it's been deleted. Update from server, but only update the row version so
                        // the file is marked as deleted, the file may have been moved on the server so we don't know its current
                        // location yet

                        LogEvent("serverItem.DeletedData != DateTime.MinValue");
                        GardaliaFileData parentData = _usersession.MetadataHandler.LoadFileData(composite2.ParentId);
                        if (parentData == null || parentData.Deleted || !_usersession.MetadataHandler.PhysicalItemExists(parentData))
                        {
                            LogEvent("Parent does not exist");
                            if (!PriorityQueued)
                                ReQueuePriority();
                            else
                                ReQueue();

                            Transmit(
                                new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(composite2.ParentId, composite2.Backup), true)),
                                true);

                            return true;
                        }

                        // Update with the server
                        if (!update)
                        {
                            LogEvent("Updating client item");
                            UpdateClientItem(composite2);
                        }

                        LogEvent("Sending UpdateFileDetails message");
                        _parentid = composite2.ParentId;
                        _message = new Message(_clientfile.ChangeLogContains(ChangeType.Contents) ? MessageCode.UpdateFileContentsAndDetails : MessageCode.UpdateFileDetails, composite2);
                        return !update;
                    }
                    // There is a problem here, but its probably because the file has been moved from the 
                    // client or server side and the file metadata has been deleted. This should be fixed
                    // by Integrity
                    LogEvent("We have a LocationClash conflict");
                    Message msgClientPath2 = GetAdditionalData(new Message(MessageCode.GetPathFromId, new FileId(serverFile2.Id, serverFile2.Backup)));
                    if (msgClientPath2 != null && msgClientPath2.Code == MessageCode.FilePath)
                    {
                        FilePath cPath = new FilePath(msgClientPath2.Data[0]);

                        AddConflict(
                            new ConflictFile(composite2, string.Empty),
                            new ConflictFile(serverFile2, cPath.Path),
                            ConflictType.LocationClash,
                            _clientfile.ChangeLog);
                    }
                    else
                    {
                        AddConflict(
                            new ConflictFile(composite2, string.Empty), 
                            new ConflictFile(serverFile2, string.Empty), 
                            ConflictType.LocationClash, 
                            _clientfile.ChangeLog);
                    }

                    return true;
                }
                if (serverFile2 == null)
                {
                    LogEvent("existingClient != null && serverItem == null, this is a conflict");
                    AddConflict(
                        new ConflictFile(composite2, string.Empty),
                        new ConflictFile(mclientfile2),
                        ConflictType.LocationClash,
                        _clientfile.ChangeLog);
                    return true;
                }

                // Local metadata and the server agree on the same occupier.
                if (StringsMatch(mclientfile2.Id, serverFile2.Id))
                {
                    LogEvent("existingClient.Id == serverItem.Id ({0}), this is a conflict", mclientfile2.Id);
                    Message msgClientPath = GetAdditionalData(new Message(MessageCode.GetPathFromId, new FileId(serverFile2.Id, serverFile2.Backup)));
                    if (msgClientPath != null && msgClientPath.Code == MessageCode.FilePath)
                    {
                        FilePath cPath = new FilePath(msgClientPath.Data[0]);

                        AddConflict(
                            new ConflictFile(composite2, string.Empty), 
                            new ConflictFile(serverFile2, cPath.Path), 
                            ConflictType.LocationClash, 
                            _clientfile.ChangeLog);
                    }
                    else
                    {
                        AddConflict(
                            new ConflictFile(composite2, string.Empty),
                            new ConflictFile(serverFile2, string.Empty),
                            ConflictType.LocationClash,
                            _clientfile.ChangeLog);
                    }
                    return true;
                }

                // The occupier differs locally and on the server. Only this item is reported.
                LogEvent("This is a SingleLocationClash conflict");
                AddConflict(
                    new ConflictFile(composite2, string.Empty), 
                    null, 
                    ConflictType.SingleLocationClash, 
                    _clientfile.ChangeLog);
                return true;
            }
            // The simplest deal, the client item is what's currently in the metadata so we should just
            // update it with the details from the server
            if (!update)
            {
                // Check the parent if we need to
                if (CheckParent)
                {
                    Message parentMessage = GetAdditionalData(new Message(
                        MessageCode.GetFileDetails,
                        new Gardalia.Objects.FileId(_serverfile.ParentId, _serverfile.Backup)));

                    if (parentMessage == null)
                    {
                        LogEvent("Error checking parent");
                        ReQueue();
                        return true;
                    }
                    // A reply with another code, or with no records, is treated as a missing
                    // parent. The parent is queued for downsync as a forced update.
                    if (parentMessage.Code != MessageCode.FileDetails || parentMessage.Data.Length < 1)
                    {
                        LogEvent("No parent found, queuing sync");
                        Transmit(new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(_serverfile.ParentId, _serverfile.Backup), true)), true);
                        ReQueue();
                        return true;
                    }

                    Gardalia.Objects.File parentFile = new Gardalia.Objects.File(parentMessage.Data[0]);
                    if (parentFile.DeletedDate != DateTime.MinValue)
                    {
                        ParentNotFound(parentFile);
                        ReQueue();
                        return true;
                    }
                }

                LogEvent("Updating client item (_serverfile)");
                UpdateClientItem(_serverfile);
            }

            LogEvent("Sending UpdateFileDetails message");
            _parentid = composite2.ParentId;
            // On this path composite2 is either the server copy or the forced or merged record,
            // depending on which branch set it.
            _message = new Message(_clientfile.ChangeLogContains(ChangeType.Contents) ? MessageCode.UpdateFileContentsAndDetails : MessageCode.UpdateFileDetails, composite2);
            return !update;

        }

        /// <summary>
        /// This handles the server's answer to an update request. One record updates a single item,
        /// and several records come from UpdateMultipleFiles. Any exception clears the request and
        /// requeues, so the change log entries stay and the changes are retried.
        /// </summary>
        private bool FileDetailsUpdated(Message msg)
        {
            LogEvent("FileDetailsUpdated()");

            // Update the client item
            try
            {
                if (msg.Data.Length == 1)
                {
                    Gardalia.Objects.File serverfile = new Gardalia.Objects.File(msg.Data[0]);

                    // The server took a different ID for the item, so the local record is moved to
                    // the returned ID.
                    if (!StringsMatch(serverfile.Id, _clientfile.Id) && msg.Data.Length == 1)
                    {
                        // The ID has changed on the server
                        LogEvent("Updating client item, serverfile.Id ({0}) != _clientfile.Id ({1})", serverfile.Id, _clientfile.Id);
                        UpdateClientItem(_clientfile, serverfile);
                    }
                    else
                    {
                        LogEvent("IDs match, updating");
                        GardaliaFileData exFileData = _usersession.MetadataHandler.LoadFileData(serverfile.Id);

                        // Check returned data for a deleted file
                        if (exFileData != null && exFileData.Deleted)
                        {
                            LogEvent("Client file has been deleted");
                            // The local item stays deleted and only takes the server's row
                            // version. The array is cloned so the two records do not share it.
                            exFileData.RowVersion = (byte[])(serverfile.RowVersion.Clone());
                            // This is to take care of when the server, after undelete, resets the RowVersion row
                            _usersession.MetadataHandler.SaveFileData(exFileData );
                        }
                        else
                        {
                            UpdateClientItem(serverfile);
                        }
                    }
                }
                else
                {
                    List<Gardalia.Objects.File> files = new List<Gardalia.Objects.File>();
                    foreach (byte[] buff in msg.Data)
                        files.Add(new Gardalia.Objects.File(buff));
                    UpdateClientItems(files.ToArray());
                }

            }
            catch (Exception ex)
            {
                LogEvent(ex.ToString());
                // If this works, all changes will be in the changelog, and we should requeue.
                _message = null;
                ReQueue();
            }

            return true;
        }

        /// <summary>
        /// The server could not find the parent named in the last update. With no record in the
        /// reply, the folder saved in _parentid is queued for creation. With a record, it goes to
        /// the overload that takes a file. Both paths then retry from GetFileDetails.
        /// </summary>
        private bool ParentNotFound(Message msg)
        {
            LogEvent("ParentNotFound()");
            Gardalia.Objects.File existingClientFile = (msg.Data.Length > 0) ? new Gardalia.Objects.File(msg.Data[0]) : null;
            if (existingClientFile == null)
            {
                Transmit(new SyncItem(new FolderCreateObject(_usersession, _parentid)), true);
                LogEvent("Queuing FolderCreate for id " + _parentid);
            }
            else
            {
                ParentNotFound(existingClientFile);
            }
            _message = null;
            ReQueue();

            return true;
        }

        /// <summary>
        /// The server reports that the item changed while this object was working. The details are
        /// fetched again, and false lets the new request go out.
        /// </summary>
        private bool FileChanged()
        {
            LogEvent("FileChanged() - trying again");
            _message = new Message(MessageCode.GetFileDetails, new FileId(_fileid, IsBackup));
            return false;
        }

        private bool IsValidTeamFolder()
        {
            return true;
        }

        #endregion

        #endregion

        #region Overrides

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
