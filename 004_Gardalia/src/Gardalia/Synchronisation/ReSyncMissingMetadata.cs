/*
 * Recovers from a mismatch between local metadata and the server for one item named by parent id
 * and name, by asking the server for that item's details and acting on the reply. Message builds
 * the request once; TransmissionComplete routes a FileNotFound reply to FileNotFound and a
 * FileDetails reply to FileDetails, and every path returns true. FileDetails may rename the local
 * item, queue delete or create objects through Transmit, mark map data deleted or create new
 * metadata. When it renames, it updates _name so that later checks see the new name.
 */
using System;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation
{
    public class ReSyncMissingMetadata : SyncObject
    {
        private const string LOGNAME = "ReSyncMissingMetadata";

        private Message _message;
        private string _name;
        private string _parentid;
        /// <summary>
        /// Optional local file id. It is null when the three-argument constructor is used, and then
        /// FileNotFound skips its local checks and always raises the integrity notification.
        /// </summary>
        private string _fileid;

        public ReSyncMissingMetadata(IUserSession session, string name, string parentid)
            : this(session, name, parentid, null) { }

        /// <summary>
        /// The base key is the plain concatenation of parent id and name, so parent "p1" with name
        /// "a.txt" gives "p1a.txt".
        /// </summary>
        public ReSyncMissingMetadata(IUserSession session, string name, string parentid, string fileid)
            : base(session, parentid + name)
        {
            _parentid = parentid;
            _name = name;
            _fileid = fileid;
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Down; }
        }
        public override string DisplayName
        {
            get { return string.Format(GetResourceString("ReSyncMissingMetadata_DisplayName"), _parentid, _name); }
        }
        public override Message Message
        {
            get
            {
                // Built on first access and cached, so IsBackup is read only once and later
                // accesses return the same request.
                if (_message == null)
                {
                    _message = new Message(MessageCode.GetFileDetails, new ITransmittable[] { new FileId(_parentid, _name, IsBackup) });
                }
                return _message;
            }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            switch (msg.Code)
            {
                case MessageCode.FileNotFound:
                    return FileNotFound(msg);
                case MessageCode.FileDetails:
                    return FileDetails(msg);
                default:
                    return true;
            }
        }

        private bool FileNotFound(Message msg)
        {
            // With a known file id, a missing or deleted local entry ends the method without
            // notifying. So does a moved entry, meaning one whose name or parent id differs from
            // the ones this object was built with.
            if (_fileid != null)
            {
                try
                {
                    GardaliaFileData _local = _usersession.MetadataHandler.LoadFileData(_fileid);
                    if (_local == null || _local.Deleted)
                    {
                        LogEvent("Local item is null or deleting, exiting");
                        return true;
                    }
                    else if (_local.FileName != _name || _local.ParentId != _parentid)
                    {
                        LogEvent("Local item has moved, exiting");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // A load failure is only logged and then falls through to the integrity
                    // notification below.
                    LogEvent("Error loading file data\r\n\r\n{0}",ex);
                }
            }
            _notificationManager.ShowNotification(_usersession.GetResourceString("Integrity_RunNow"), ToolTipIcon.Error, _usersession.IntegrityCheckDelegate);
            return true;
        }

        private bool FileDetails(Message msg)
        {
            Gardalia.Objects.File latest = null;
            // Only the last entry decides the outcome: each pass overwrites latest, and a deleted
            // last entry leaves it null. For example, entries [live, deleted] give null, while
            // [deleted, live] give the live one.
            for (int i = 0; i < msg.Data.Length; i++)
            {
                latest = new Objects.File(msg.Data[i]);
                if (latest.DeletedDate != DateTime.MinValue)
                {
                    latest = null;
                }
            }
            if (latest == null)
            {
                LogEvent("File was deleted on the server");
                // Every returned entry, not only the last, gets a delete object queued, chosen as
                // a file or folder delete by its Type.
                for (int i = 0; i < msg.Data.Length; i++)
                {
                    latest = new Objects.File(msg.Data[i]);
                    SyncObject obj;
                    if (latest.Type == FileType.File)
                    {
                        obj = new SyncItem(new DownSync.DownSyncFileDeleteObject(_usersession, new FileId(latest.Id, latest.Backup)));
                    }
                    else
                    {
                        obj = new SyncItem(new DownSync.DownSyncFolderDeleteObject(_usersession, new FileId(latest.Id, latest.Backup)));
                    }
                    Transmit(obj);
                }
                return true;
            }

            // The local item is renamed to the server's name before the map checks below, which
            // then compare against the new name.
            if (!StringsMatch(latest.Name, _name))
            {
                LogEvent("Filename has changed on the server from {0} to {1}", latest.Name, _name);
                // When the parent has no metadata, the rename is skipped and _name keeps the old
                // value for the checks below.
                GardaliaFileData _parent = _usersession.MetadataHandler.LoadFileData(_parentid);
                if (_parent != null)
                {
                    string from = _usersession.SystemTools.UnicodePathTools.CombinePaths(_parent.Path, _name);
                    string to = _usersession.SystemTools.UnicodePathTools.CombinePaths(_parent.Path, latest.Name);
                    _usersession.MetadataHandler.MovePhysicalItem(from, to);
                    _name = latest.Name;
                }
            }
            GardaliaFileData _mapdata = null;
            // A failed map lookup is swallowed and treated like a missing map entry, so the checks
            // continue.
            try { _mapdata = _usersession.MetadataHandler.LoadFileData(latest.Id); } catch { }
            if (_mapdata != null && _mapdata.Deleted)
            {
                LogEvent("Map entry is marked as deleted for fileid: {0}", latest.Id);
                return true;
            }
            if (_mapdata != null)
            {
                // A map entry under a different name or parent means the item was moved locally,
                // so nothing is repaired.
                if (_mapdata.FileName != _name || _mapdata.ParentId != _parentid)
                {
                    LogEvent("Local item has moved, exiting");
                    return true;
                }
            }

            GardaliaFileData _parentdata = _usersession.MetadataHandler.LoadFileData(_parentid);
            // The null and Deleted tests come first, so short-circuit evaluation keeps
            // _parentdata.Path from being read on a missing parent.
            if (_parentdata == null || _parentdata.Deleted ||
                !_usersession.MetadataHandler.PhysicalItemExists(_usersession.SystemTools.UnicodePathTools.CombinePaths(_parentdata.Path, _name)))
            {
                _notificationManager.ShowNotification(_usersession.GetResourceString("Integrity_RunNow"), ToolTipIcon.Error, _usersession.IntegrityCheckDelegate);

                LogEvent("Physical item no longer exists, marking map as deleted");
                // The map entry for the server id is removed before a create object of the
                // matching file or folder kind is queued through Transmit with true.
                _usersession.MetadataHandler.DeleteFileMetaData(latest.Id, true);
                SyncObject downobject;
                if (latest.Type == FileType.File)
                {
                    downobject = new SyncItem(new DownSync.DownSyncFileCreateObject(_usersession, new FileId(latest.Id, latest.Backup)));
                }
                else
                {
                    downobject = new SyncItem(new DownSync.DownSyncFolderCreateObject(_usersession, new FileId(latest.Id, latest.Backup)));
                }
                Transmit(downobject, true);
            }
            else if (!_usersession.MetadataHandler.HasMetaData(_usersession.SystemTools.UnicodePathTools.CombinePaths(_parentdata.Path, _name)))
            {
                // Reached when the physical item exists but has no metadata at its path. The
                // notification is raised and metadata is created from the server's record, without
                // queueing anything through Transmit.
                _notificationManager.ShowNotification(_usersession.GetResourceString("Integrity_RunNow"), ToolTipIcon.Error, _usersession.IntegrityCheckDelegate);

                LogEvent("Creating new FileSystem object for id, parentid, name. {0}, {1}, {2}",
                    latest.Id, latest.ParentId, latest.Name);
                _usersession.MetadataHandler.CreateNewFilesystemObject(latest, false);
            }
            else
            {
                LogEvent("Physical item exists and has meta data, no further action required");
            }
            return true;
        }

        public override string LogName
        {
            get { return LOGNAME; }
        }
    }
}
