/*
 * Sends one resolved conflict up to the server and reacts to the server's reply. The constructor
 * prepares an UpdateFileDetails request from the conflict's resolution. TransmissionComplete
 * routes each reply code to a handler. A handler either queues follow-up up-sync or down-sync
 * items through Transmit, or puts a new request into _message and returns false.
 * FileDetailsUpdated and FileNotFound both end in HandleConflict, which picks a strategy from the
 * conflict's resolution type. Callers can block in WaitForFinish until Complete sets the shared
 * wait object; within this class that happens only in the TakeClient/TakeServer branch of
 * HandleConflict.
 */
using System;
using Gardalia.Interfaces;
using Gardalia.Exceptions;
using Gardalia.Objects;
using Gardalia.Synchronisation.LiveSync;
using Gardalia.Synchronisation.DownSync;
using Gardalia.Tools;

namespace Gardalia.Synchronisation

{
    public class ConflictResolutionObject : SyncObject, ICompletable
    {
        private const string LOGNAME = "ConflictResolutionObject";
        private Message _message;
        private Conflict _conflict;

        /// <summary>
        /// Signalled by Complete and waited on by WaitForFinish. It is created per object, so each
        /// resolution has its own completion signal.
        /// </summary>
        private IWaitObject _waitEvent;

        /// <summary>
        /// Records whether the last timed WaitForFinish ended before Complete was called. Untimed
        /// waits leave it unchanged.
        /// </summary>
        private bool _timedout = false;

        public ConflictResolutionObject(IUserSession session, Conflict conflict)
            : base(session, conflict.Resolution.Id)
        {
            _waitEvent = session.Factory.GetWaitObject(false);
            _conflict = conflict;

            // The first request sent carries the resolved item's details, to be applied to the
            // server copy. Handlers that need another round trip overwrite this field.
            _message = new Message(MessageCode.UpdateFileDetails, conflict.Resolution.ToFile());
        }

        #region SyncObject Overrides
        public override SyncDirection Direction
        {
            get
            {
                return SyncDirection.Up;
            }
        }

        public override string DisplayName
        {
            get
            {
                if ((_conflict != null) && (_conflict.Resolution != null))
                {
                    return string.Format(GetResourceString("Conflict_ResolvingConflictFor"), _conflict.Resolution.Name);
                }
                else
                {
                    return GetResourceString("Conflict_ResolvingConflict");
                }
            }
        }

        public override Message Message
        {
            get { return _message; }
        }

        /// <summary>
        /// Reply codes not listed fall through to true. Each handler path that returns false has
        /// first put a new request into _message.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            switch (msg.Code)
            {
                case MessageCode.FileExists:
                    return FileExists(msg);
                case MessageCode.FileDetailsUpdated:
                    return FileDetailsUpdated(msg);
                case MessageCode.FileChanged:
                    return FileChanged();
                case MessageCode.FileNotFound:
                    return FileNotFound(msg);
                case MessageCode.CannotUndeleteFile:
                    return CannotUndeleteFile();

            }
            return true;
        }

        public override void TransmissionFail(FailureReason reason, string message)
        {
            // Clearing the request before the base handler runs means Message yields null after a
            // failure.
            _message = null;
            base.TransmissionFail(reason, message);
        }

        #endregion

        /// <summary>
        /// The server already holds a colliding item, so both sides are re-synced instead of
        /// applying the details. The client item is sent as a fresh create if its change log still
        /// records a Create; otherwise it is refreshed from the server. A separate server item is
        /// then refreshed too.
        /// </summary>
        private bool FileExists(Message msg)
        {
            GardaliaFileData data1 = _usersession.MetadataHandler.LoadFileData(_conflict.ClientFile.Id);
            

            SyncItem item1;
            if (_conflict.ClientFile.Type == FileType.File)
            {
                if (data1.ChangeLogContains(ChangeType.Create))
                    item1 = new SyncItem(new FileCreateObject(_usersession, _conflict.ClientFile.Id));
                else
                    item1 = new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(_conflict.ClientFile.Id, _conflict.ClientFile.IsBackup)));;
            }
            else
            {
                if (data1.ChangeLogContains(ChangeType.Create))
                    item1 = new SyncItem(new FolderCreateObject(_usersession, _conflict.ClientFile.Id));
                else
                    item1 = new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(_conflict.ClientFile.Id, _conflict.ClientFile.IsBackup)));
            }
          
            Transmit(item1);
            
            // Skipped when there is no server item or it shares the client item's id, so the same
            // item is not queued twice.
            if ((_conflict.ServerFile != null)
                && (_conflict.ServerFile.Id != _conflict.ClientFile.Id))
            {
                SyncItem item = (_conflict.ServerFile.Type == FileType.File)
                                    ? new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(_conflict.ServerFile.Id, _conflict.ServerFile.IsBackup)))
                                    : new SyncItem(
                                          new DownSyncFolderUpdateObject(_usersession, new FileId(_conflict.ServerFile.Id, _conflict.ServerFile.IsBackup)));

                Transmit(item);

            }

            return true;
        }

        /// <summary>
        /// The server refused to undelete the item. If the local copy is gone or deleted, nothing
        /// is left to do. If it has no logged content changes, the local item is deleted to match
        /// the server. Otherwise the local content is kept and a forced update is requested.
        /// </summary>
        private bool CannotUndeleteFile()
        {
            GardaliaFileData data = _usersession.MetadataHandler.LoadFileData(_conflict.Resolution.Id);
            if ((data == null) || (data.Deleted))
                return true;

            if (!data.ChangeLogContains(ChangeType.Contents))
            {
                if (_conflict.Resolution.Type == FileType.File)
                    Transmit(new SyncItem(new DownSyncFileDeleteObject(_usersession, new FileId(_conflict.Resolution.Id, _conflict.Resolution.IsBackup))));
                else
                    Transmit(new SyncItem(new DownSyncFolderDeleteObject(_usersession, new FileId(_conflict.Resolution.Id, _conflict.Resolution.IsBackup))));
                return true;
            }
            // Logged content changes exist, so a ForceFileUpdate request for the resolved item
            // replaces the current one.
            _message = new Message(MessageCode.ForceFileUpdate, _conflict.Resolution.ToFile());
            return false;
        }

        /// <summary>
        /// The server accepted the details and returned its copy of the item in the first data
        /// block. The parent folder must exist locally before the client item is updated.
        /// </summary>
        private bool FileDetailsUpdated(Message msg)
        {
            File serverFile = new File(msg.Data[0]);


            try
            {
                GardaliaFileData data = _usersession.MetadataHandler.LoadFileData(serverFile.ParentId);

                if ((data == null) || (data.Deleted))
                {
                    // The parent is missing locally. This object goes to the normal queue if it is
                    // priority queued, otherwise to the priority queue. A down-sync create of the
                    // parent is then sent with the second argument true.
                    if (PriorityQueued)
                        ReQueue();
                    else
                        ReQueuePriority();
                    Transmit(new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(serverFile.ParentId, serverFile.Backup), true)),
                             true);
                    return true;
                }


                // Brings local metadata in line with the server's copy before the resolution
                // strategy runs.
                UpdateClientItem(serverFile);
            }
            catch (FileNotFoundException)
            {
                //Error trying to retrieve parentObject - just continue for the moment
            }

            // Also reached when the parent lookup throws FileNotFoundException, in which case the
            // local update is skipped.
            return HandleConflict(msg);
        }

        /// <summary>
        /// The server reports the item changed after the conflict was resolved, so its current
        /// details are fetched. If they still agree with the resolution on every field FilesMatch
        /// checks, the row version is copied and UpdateFileDetails is sent again. Any other
        /// outcome, including a failed fetch, re-syncs both items exactly as FileExists does.
        /// </summary>
        private bool FileChanged()
        {
            Message msg = GetAdditionalData(
                new Message(MessageCode.GetFileDetails, new FileId(_conflict.Resolution.Id, _conflict.Resolution.IsBackup)));

            if ((msg != null)
                && (msg.Code == MessageCode.FileDetails))
            {
                File fileData = new File(msg.Data[0]);

                // compare with our file object
                if (FilesMatch(_conflict.Resolution.ToFile(), fileData))
                {
                    // All details still match - this must have been a hash operation
                    _conflict.Resolution.RowVersion = (byte[])fileData.RowVersion.Clone();
                    _message = new Message(MessageCode.UpdateFileDetails, _conflict.Resolution.ToFile());
                    return false;
                }
            }



            // From here on the steps repeat those of FileExists.
            GardaliaFileData data1 = _usersession.MetadataHandler.LoadFileData(_conflict.ClientFile.Id);


            SyncItem item1;
            if (_conflict.ClientFile.Type == FileType.File)
            {
                if (data1.ChangeLogContains(ChangeType.Create))
                    item1 = new SyncItem(new FileCreateObject(_usersession, _conflict.ClientFile.Id));
                else
                    item1 = new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(_conflict.ClientFile.Id, _conflict.ClientFile.IsBackup)));;
            }
            else
            {
                if (data1.ChangeLogContains(ChangeType.Create))
                    item1 = new SyncItem(new FolderCreateObject(_usersession, _conflict.ClientFile.Id));
                else
                    item1 = new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(_conflict.ClientFile.Id, _conflict.ClientFile.IsBackup)));
            }

            Transmit(item1);

            if ((_conflict.ServerFile != null)
                && (_conflict.ServerFile.Id != _conflict.ClientFile.Id))
            {
                SyncItem item = (_conflict.ServerFile.Type == FileType.File)
                                    ? new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(_conflict.ServerFile.Id, _conflict.ServerFile.IsBackup)))
                                    : new SyncItem(
                                          new DownSyncFolderUpdateObject(_usersession, new FileId(_conflict.ServerFile.Id, _conflict.ServerFile.IsBackup)));
                Transmit(item);

            }
            



            
            return true;

        }

        private bool FileNotFound(Message msg)
        {
            // Need to work out why a known file couldn't be found on the server
            GardaliaFileData data = _usersession.MetadataHandler.LoadFileData(_conflict.Resolution.Id);
            if ((data == null) || (data.Deleted))
            {
                LogEvent("Local item no longer exists, no action required");
                // Nothing to do here
                return true;
            }
            // The local item still exists, so its metadata is updated from the resolution and the
            // chosen strategy decides what to send.
            UpdateClientItem(_conflict.Resolution.ToFile());

            return HandleConflict(msg);
        }

        /// <summary>
        /// Dispatches on the resolution type. Types not listed here return true without further
        /// action.
        /// </summary>
        private bool HandleConflict(Message msg)
        {
            switch (_conflict.ResolutionType)
            {
                case ConflictResolutionType.MoveClient:
                    return MoveClient(msg);
                case ConflictResolutionType.MoveServer:
                    return MoveServer(msg);
                case ConflictResolutionType.TakeClient:
                case ConflictResolutionType.TakeServer:
                    // TakeClient and TakeServer share this path. Any local or server item holding
                    // a name the conflict wanted for the other side is re-synced, then Complete
                    // releases WaitForFinish.
                    if (_conflict.ServerFile.Name != _conflict.NameSuggestionServer)
                    {
                        // Something already exists with correct name on client, need to create down sync command
                        GardaliaFileData localFile = _usersession.MetadataHandler.GetMetadataByParentIdAndName(_conflict.ServerFile.ParentId, _conflict.ServerFile.Name);
                        if ((localFile != null) && (! localFile.Deleted))
                        {
                            SyncItem item;
                            // A local item still logged as a Create is sent as a create; one
                            // already on the server is refreshed from it.
                            if (localFile.ChangeLogContains(ChangeType.Create))
                            {
                                item = (localFile.Type == FileType.File)
                                                    ? new SyncItem(new FileCreateObject(_usersession, localFile.Id))
                                                    : new SyncItem(new FolderCreateObject(_usersession, localFile.Id));
                            }
                            else
                            {
                                item = (localFile.Type == FileType.File)
                                    ? new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(localFile.Id, localFile.Backup)))
                                    : new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(localFile.Id, localFile.Backup)));
                            }
                            Transmit(item);
                        }
                    }

                    // When the client item did not get its suggested name, the server is asked, by
                    // parent id, name and backup flag, for an item already using that name.
                    if (_conflict.ClientFile.Name != _conflict.NameSuggestionClient)
                    {

                        Message serverFileMessage = GetAdditionalData(
                            new Message(MessageCode.GetFileDetails, new FileId(_conflict.ClientFile.ParentId, _conflict.ClientFile.Name, _conflict.ClientFile.IsBackup)));



                        if ((serverFileMessage != null)
                            && (serverFileMessage.Code == MessageCode.FileDetails))
                        {
                            // Something exists on the server already with the desired name, we need to do down sync
                            File downSync = null;
                            // Picks the first entry whose DeletedDate is DateTime.MinValue. If
                            // every entry is deleted, the last one is kept. With no entries,
                            // downSync stays null and nothing is queued. Example: entries deleted,
                            // live, deleted yield the second.
                            foreach (byte[] data in serverFileMessage.Data)
                            {
                                downSync = new File(data);
                                if (downSync.DeletedDate == DateTime.MinValue)
                                    break;
                            }
                            if (downSync != null)

                            {
                                GardaliaFileData serverFile = _usersession.MetadataHandler.LoadFileData(downSync.Id);

                                // An item unknown to local metadata is created locally; a known
                                // one is refreshed.
                                SyncObject syncObj = serverFile == null
                                                         ? ((downSync.Type == FileType.File)
                                                                ? new SyncItem(new DownSyncFileCreateObject(_usersession, new FileId(downSync.Id, downSync.Backup)))
                                                                : new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(downSync.Id, downSync.Backup))))
                                                         : (downSync.Type == FileType.File)
                                                               ? new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(downSync.Id, downSync.Backup)))
                                                               : new SyncItem(
                                                                     new DownSyncFolderUpdateObject(_usersession, new FileId(downSync.Id, downSync.Backup)));
                                Transmit(syncObj);
                            }
                        }
                    }
                    Complete();
                    return true;
            }

            return true;
        }

        /// <summary>
        /// Moves the client's version aside. If the server did not find the item, it is treated as
        /// new: a Create change is logged if none exists, otherwise a create is queued now. If the
        /// server has it, the client item is refreshed from the server instead.
        /// </summary>
        private bool MoveClient(Message msg)
        {
            GardaliaFileData data =
                _usersession.MetadataHandler.LoadFileData(_conflict.ClientFile.Id);
            // move client version
            if (msg.Code == MessageCode.FileNotFound)
            {
                // This is a create, just log creation normally
                if (!data.ChangeLogContains(ChangeType.Create))
                    _usersession.MetadataHandler.LogChange(data.Path, ChangeType.Create);
                else
                {
                    SyncItem item =
                        ((data.Type == FileType.File)
                             ? new SyncItem(new FileCreateObject(_usersession, data.Id))
                             : new SyncItem(new FolderCreateObject(_usersession, data.Id)));
                    Transmit(item);
                }
            }
            else
            {
                SyncObject syncObject =
                    (_conflict.ClientFile.Type == FileType.File)
                        ? new SyncItem(
                              new DownSyncFileUpdateObject(_usersession, new FileId(_conflict.ClientFile.Id, _conflict.ClientFile.IsBackup)))
                        : new SyncItem(
                              new DownSyncFolderUpdateObject(_usersession, new FileId(_conflict.ClientFile.Id, _conflict.ClientFile.IsBackup)));
                Transmit(syncObject);
            }
            // only queue download if there is an existing file
            if (_conflict.ServerFile != null)
            {

                SyncObject syncObject =
                    (_conflict.ServerFile.Type == FileType.File)
                        ? new SyncItem(
                              new DownSyncFileUpdateObject(_usersession, new FileId(_conflict.ServerFile.Id, _conflict.ServerFile.IsBackup)))
                        : new SyncItem(
                              new DownSyncFolderUpdateObject(_usersession, new FileId(_conflict.ServerFile.Id, _conflict.ServerFile.IsBackup)));
                Transmit(syncObject);
            }

            return true;
        }

        /// <summary>
        /// The server item is refreshed first, so this path needs a non-null ServerFile. The client
        /// item is then sent as a create if the server did not find it or its change log holds a
        /// Create; otherwise it is refreshed from the server.
        /// </summary>
        private bool MoveServer(Message msg)
        {

            SyncObject syncObj;
            if (_conflict.ServerFile.Type == FileType.File)
            {
                syncObj =
                        new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(_conflict.ServerFile.Id, _conflict.ServerFile.IsBackup)));
            }
            else
            {
                syncObj =
                        new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(_conflict.ServerFile.Id, _conflict.ServerFile.IsBackup)));
            }
            Transmit(syncObj);

            GardaliaFileData data =
                _usersession.MetadataHandler.LoadFileData(_conflict.ClientFile.Id);

            if ((msg.Code == MessageCode.FileNotFound) || (data.ChangeLogContains(ChangeType.Create)))
            {
                // This is a create, just log creation normally
                SyncItem item;
                if (data.Type == FileType.File)
                    item = new SyncItem(new FileCreateObject(_usersession, data.Id));
                else
                    item = new SyncItem(new FolderCreateObject(_usersession, data.Id));
                Transmit(item);
            }
            else
            {
                SyncObject syncObject =
                    (_conflict.ClientFile.Type == FileType.File)
                        ? new SyncItem(
                              new DownSyncFileUpdateObject(_usersession, new FileId(_conflict.ClientFile.Id, _conflict.ClientFile.IsBackup)))
                        : new SyncItem(
                              new DownSyncFolderUpdateObject(_usersession, new FileId(_conflict.ClientFile.Id, _conflict.ClientFile.IsBackup)));
                Transmit(syncObject);
            }

            return true;
        }

        /// <summary>
        /// Compares only id, deletion date, hidden flag, name, parent, read-only flag and type;
        /// contents and row version are not checked.
        /// </summary>
        private bool FilesMatch(File local, File server)
        {
            if (local.Id != server.Id)
                return false;

            // A live local item against a deleted server item counts as a match before any other
            // field is checked. Example: same id, local DeletedDate MinValue and server
            // DeletedDate set give true even when the names differ.
            if ((local.DeletedDate == DateTime.MinValue) && (server.DeletedDate != DateTime.MinValue))
                return true;
            //No 'smart'ness here, be strict
            if (local.DeletedDate != server.DeletedDate)
                return false;

            if (local.Hidden != server.Hidden)
                return false;

            if (local.Name != server.Name)
                return false;

            if (local.ParentId != server.ParentId)
                return false;

            if (local.ReadOnly != server.ReadOnly)
                return false;

            if (local.Type != server.Type)
                return false;

            return true;
        }

        public void Complete()
        {
            _waitEvent.Set();
        }

        /// <summary>
        /// With timeout true, waits up to TIMEOUT and sets TimedOut if the wait ends without
        /// Complete. With false, blocks until Complete is called.
        /// </summary>
        public void WaitForFinish(bool timeout)
        {
            if (timeout)
            {
                _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            }
            else
            {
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

        public void Abort()
        {

        }

        #region Logging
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
