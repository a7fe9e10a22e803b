/*
 * Applies a chosen resolution to a content conflict between the local and server copies of a file.
 * The work happens when Message is read: the getter runs the handler for CreateDuplicate,
 * TakeServer or TakeClient, stores in _sent whether it finished, and always returns null.
 * TakeClient re-uploads the local content. TakeServer empties the local file and downloads the
 * server's. CreateDuplicate moves the local file to the resolution's name under a new id and
 * fetches the server's copy. When clearing or moving hits an IOException, the object is re-queued
 * and false keeps _sent unset, so a later read runs it again.
 */
using System;
using Gardalia.Interfaces;
using Gardalia.Exceptions;
using Gardalia.Objects;
using Gardalia.Synchronisation.DownSync;
using Gardalia.Tools;

namespace Gardalia.Synchronisation.DataTransfer
{
    public class DataConflictResolutionObject : SyncObject
    {
        private const string LOGNAME = "DataConflictResolutionObject";

        private Conflict _conflict;
        /// <summary>
        /// Makes the user notification appear once per object, even though a failed clear or move
        /// is retried after each re-queue.
        /// </summary>
        private bool _notified;
        private bool _sent = false;

        public DataConflictResolutionObject(IUserSession usersession, Conflict conflict)
            : base(usersession, conflict.Resolution.Id)
        {
            _conflict = conflict;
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
                if (_conflict.Resolution != null)
                {
                    return string.Format(GetResourceString("Conflict_ResolvingConflictFor"), _conflict.Resolution.Name);
                }
                else
                {
                    return GetResourceString("Conflict_ResolvingConflict");
                }
            }
        }

        public override string ToString()
        {
            if (_conflict.Resolution != null)
            {
                return string.Format(GetResourceString("Conflict_ResolvingConflictFor"), _conflict.Resolution.Name);
            }
            else
            {
                return GetResourceString("Conflict_ResolvingConflict");
            }
        }

        public override Message Message
        {
            get
            {
                // _sent stops the resolution from running again on later reads of Message; the
                // handlers return true once the resolution is done, so after one read it is normally set.
                // Unlisted resolution types leave it false.
                if (_sent)
                {
                    return null;
                }
                else
                {
                    LogEvent("Resolving Data Conflict");

                    if (_conflict.ResolutionType == ConflictResolutionType.CreateDuplicate)
                    {
                        _sent = CreateDuplicate(_conflict);
                    }
                    else if (_conflict.ResolutionType == ConflictResolutionType.TakeServer)
                    {
                        _sent = TakeServerContent(_conflict);
                    }
                    else if (_conflict.ResolutionType == ConflictResolutionType.TakeClient)
                    {
                        _sent = TakeClientContent(_conflict);
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Keeps the local content. If the local record is gone or deleted, the conflict counts as
        /// resolved and nothing is sent.
        /// </summary>
        private bool TakeClientContent(Conflict conflict)
        {
            GardaliaFileData data = _usersession.MetadataHandler.LoadFileData(conflict.ClientFile.Id);
            // Is the file meta data not here anymore
            if ((data == null) || (data.Deleted))
            {
                _usersession.LogEvent(this, "Returning because filedata is null / deleted");
                return true;
            }

            //update metadata
            data.DataId = conflict.ServerFile.DataId;
            // The record now carries the server's DataId and is saved before the upload is queued,
            // so the queued upload starts from that DataId.
            _usersession.MetadataHandler.SaveFileData(data);

            FileUploadObject upload = new FileUploadObject(_usersession, data);
            QueueUpload(upload);

            return true;
        }

        /// <summary>
        /// Keeps the server content. Any queued upload of the item is aborted before the local file
        /// is cleared.
        /// </summary>
        private bool TakeServerContent(Conflict conflict)
        {
            GardaliaFileData data = _usersession.MetadataHandler.LoadFileData(conflict.ClientFile.Id);
            // Is the file meta data not here anymore
            if ((data == null) || (data.Deleted))
            {
                _usersession.LogEvent(this, "Returning because filedata is null / deleted");
                return true;
            }

            // check for and abort currently queued upload
            _usersession.SynchronisationHandler.AbortUpload(conflict.ClientFile.Id, false);

            // On IOException, the user is told once, the send count is reset and the object is
            // re-queued. Returning false leaves _sent unset so the next read of Message tries
            // again.
            try
            {
                _usersession.MetadataHandler.ClearFile(data);
            }
            catch (System.IO.IOException) 
            {
                if (!_notified)
                {
                    LogEvent("Error setting file length to 0 for path {0}", data.Path);
                    _notificationManager.ShowNotification(string.Format(GetResourceString("Sync_CannotBeUpdated"), data.Path), ToolTipIcon.Info);
                    _notified = true;
                }
                ResetSendCount();
                ReQueue();
                return false;
            }

            //update metadata
            data.Hash = null;
            // The record is reset to an empty, downloading state: no hash, no data id, size 0, no
            // download preference and no logged content changes. The queued download then fills it
            // from the server.
            data.DataId = 0;
            data.Downloading = true;
            data.Online = true;
            data.Size = 0;
            data.DownloadPref = DownloadPreference.None;
            data.RemoveAllChangeTypes(ChangeType.Contents);

            _usersession.MetadataHandler.SaveFileData(data);

            FileDownloadObject download = new FileDownloadObject(_usersession, data);
            QueueDownload(download);

            return true;
        }

        /// <summary>
        /// Keeps both copies. The local file is renamed to the resolution's name in its own folder
        /// and becomes a new item, and the server's item is downloaded. Example: the new path is
        /// the folder of data.Path combined with Resolution.Name.
        /// </summary>
        private bool CreateDuplicate(Conflict conflict)
        {
            GardaliaFileData data = _usersession.MetadataHandler.LoadFileData(conflict.ClientFile.Id);
            // Is the file meta data not here anymore
            if ((data == null) || (data.Deleted))
            {
                _usersession.LogEvent(this, "Returning because filedata is null / deleted");
                return true;
            }

            string folderPath = _usersession.SystemTools.UnicodePathTools.GetDirectoryName(data.Path);
            GardaliaFileData dbDir = _usersession.MetadataHandler.GetFileDataByPath(folderPath);


            string newfilepath = _usersession.SystemTools.UnicodePathTools.CombinePaths(dbDir.Path, conflict.Resolution.Name);

            GardaliaFileData newFile = _usersession.MetadataHandler.GetFileDataByPath(newfilepath);

            if ((newFile != null) && (!newFile.Deleted))
            {
                // something has already been created here, just re-queue the original, the next sync will sort out the problem
                _usersession.LogEvent(this, "File found at new location, re-queuing original upload");
                FileUploadObject upload = new FileUploadObject(_usersession, data);
                QueueUpload(upload);
                return true;
            }

            // check for and abort currently queued upload
            _usersession.SynchronisationHandler.AbortUpload(conflict.ClientFile.Id, false);
            
            try
            {
                _usersession.MetadataHandler.MoveFileItem(data, dbDir, conflict.Resolution.Name);
            }
            catch (System.IO.IOException)
            {
                if (!_notified)
                {
                    LogEvent("Error moving item from path {0}", data.Path);
                    _notificationManager.ShowNotification(string.Format(GetResourceString("Sync_CannotBeMoved"), data.Path), ToolTipIcon.Info);
                    _notified = true;
                }
                ResetSendCount();
                ReQueue();
                return false;
            }

            //updated Id
            string id = Guid.NewGuid().ToString("N");
            // A fresh Guid in format N (32 hex digits, no hyphens) replaces the id, so the moved
            // file no longer shares the id of the server item it conflicted with.
            _usersession.MetadataHandler.UpdateFileId(data, id);
            data.Id = id;

            
            //reload data in case changes occurred after Id updated
            data = _usersession.MetadataHandler.LoadFileData(id);
            // The moved file starts with no change history and no data id. The down-sync create of
            // the server item is then sent with the second argument true. Create and Contents are
            // logged last so the moved file is uploaded as a new item.
            data.ClearChangeLog();
            data.DataId = 0;

            _usersession.MetadataHandler.SaveFileData(data);
            
            //download visual representation from server
            Transmit(new SyncItem(new DownSyncFileCreateObject(_usersession, new FileId(conflict.ServerFile.Id, conflict.ServerFile.IsBackup))),
                             true);

            _usersession.MetadataHandler.LogChange(data, ChangeType.Create); // To make sure this gets updated on the server
            _usersession.MetadataHandler.LogChange(data, ChangeType.Contents);

            return true;
        }
        #endregion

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
