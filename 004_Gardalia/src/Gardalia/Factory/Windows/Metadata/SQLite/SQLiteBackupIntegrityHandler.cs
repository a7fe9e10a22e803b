using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Gardalia.Objects;
using Gardalia.Interfaces;
using Gardalia.Common;

namespace Gardalia.Factory.Windows.Metadata.SQLite
{
	/// <summary>
	/// Class for performing integrity checks on backup filesets
	/// </summary>
	public class SQLiteBackupIntegrityHandler : SQLiteIntegrityHandlerBase
	{
		#region Private Variables

		private string _backupRoot;
		private string _backupRootId;
        private List<FileId> _serverItems;
        private double _mapcount;
        /// <summary>
        /// Ids come from Guid.ToString("N") and are case-insensitive here; entries are removed as
        /// they are matched, so what is left at the end is missing on disk.
        /// </summary>
        private readonly Dictionary<string, IntegrityData> _maptable = new Dictionary<string, IntegrityData>(StringComparer.CurrentCultureIgnoreCase);
        private readonly Dictionary<string, string> _filetable = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Maps a parent id to its child rows, whether deleted or not.
        /// </summary>
        private readonly Dictionary<string, List<IntegrityData>> _folders = new Dictionary<string, List<IntegrityData>>();
        private int _pos = 0;
		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		public SQLiteBackupIntegrityHandler(IUserSession userSession, SQLiteMetaHandler sqLiteMetaHandler, string backupRoot, string backupRootId)
			: base(userSession, sqLiteMetaHandler)
		{
			_backupRoot = backupRoot;
			_backupRootId = backupRootId;
		}

		public override bool Initialised { get { return true; } }

		/// <summary>
		/// Start the integrity check process
		/// </summary>
		public override void StartIntegrityCheck()
		{
            SetUnknownProgress(true);
            LoadAllBackupFiles();
            Dictionary<string, IntegrityData> rootFolders = LoadRootFolders();
            SetUnknownProgress(false);

            foreach (IntegrityData folder in rootFolders.Values)
            {
                if(_aborted)
                    return;

                bool updated = false;
                // A root whose parent is not the expected backup root is moved under it, unless a
                // row with the same name already lives there; that case skips the root, so all its
                // rows stay in _maptable and are deleted at the end.
                if (folder.ParentId != _backupRootId)
                {
                    LogEvent(string.Format("ParentID {0} does not match clientident {1}, checking for existing backup", folder.ParentId, _backupRootId));
                    // If the backup may be being retried, then check for a file with the requested name
                    string alreadyExists = _metadataHandler.LoadIdByParentIdAndName(_backupRootId, folder.Name, false);
                    if (!string.IsNullOrEmpty(alreadyExists))
                    {
                        LogEvent("Backup with this path already set, removing");
                        continue;
                    }
                    UpdateDB(folder.ID, _backupRootId);
                    updated = true;
                }

                // Get file data to add change log entries
                GardaliaFileData folderData = _metadataHandler.LoadFileData(folder.ID);
                _metadataHandler.AddBackedUpFolder(folderData);

                // The update is logged with the parent id from before the move, as folder.ParentId
                // was not changed by UpdateDB.
                if (updated)
                    _metadataHandler.LogChange(folderData, ChangeType.Update, folderData.FileName, folder.ParentId);

                // On Windows the root path must end in a separator before scanning, so
                // CombinePaths builds child paths that match the full names from the directory
                // iterator.
                if (Path.DirectorySeparatorChar == '\\' && !folder.Name.EndsWith(@"\"))  //windows folder separator
                {
                    folder.Name += @"\";  //must have a trailing slash
                }

                ScanDirectoryRecursive(folder.Name, folder.ID);
                // Backup roots come out of _maptable and go into _filetable here because
                // ScanDirectoryRecursive only handles their children.
                _maptable.Remove(folder.ID);
                _filetable.Add(folder.ID, folder.Name);
            }

            //All remaining rows are not found in local file system!
            //Leaves us with filenames in _maptable
            //Mark all the remaining files as deleted and send a delete
            foreach (string id in _maptable.Keys)
            {
                if (_aborted)
                    return;

                LogEvent(string.Format("Marking map entry as deleted and sending delete for {0}", id));
                if (!_maptable[id].Deleted)
                {
                    UpdateDB(id, true);
                }
                TransmitUpdate(id, "", ChangeType.Delete, FileType.Unknown, false, true);
            }
		}

        public override void PrepareServerItems(int filecount)
        {
            _serverItems = new List<FileId>();
        }

        public override void AddFileId(FileId file)
        {
            AddFileId(file, true, String.Empty);
        }

        public override void AddFileId(FileId file, bool uploaded, string rootid)
        {
            // The uploaded flag and rootid are not used; every id is added. PrepareServerItems
            // must run first, because it creates the list.
            _serverItems.Add(file);
        }

        public override void PerformIntegrityCheck()
        {
            foreach (FileId backupRoot in _serverItems)
            {
                if (_aborted)
                    return;

                // A server root that was not a usable local root (removed or skipped in
                // LoadRootFolders) is deleted on the server as a whole.
                if (!_filetable.ContainsKey(backupRoot.Id))
                {
                    LogEvent(string.Format("Backup root with id {0} not found on client, removing on server", backupRoot.Id));
                    TransmitUpdate(backupRoot.Id, null, ChangeType.Delete, FileType.File, false, true);
                    continue;
                }

                UpdateStatus(string.Format(GetResourceString("Integrity_Checking"), backupRoot.Name));
                ScanServerItems(backupRoot.Id);
                _filetable.Remove(backupRoot.Id);
            }

            UpdateStatus(GetResourceString("Integrity_Cleanup"));
            double pos = 0;
            // Ids left here have metadata but did not appear in any server listing.
            foreach (string id in _filetable.Keys)  // loop through all the File IDs without paths, yet to be processed
            {
                if (_aborted)
                    return;

                GardaliaFileData metaData = _metadataHandler.LoadFileData(id);
                if (metaData != null && !metaData.Deleted)
                {
                    // With no create in the change log, a create is logged, plus Ready for files
                    // only; if a create is already logged, the transfer starts right away instead.
                    if (!metaData.ChangeLogContains(ChangeType.Create))
                    {
                        LogEvent(string.Format("File with id {0} and name {1} does not exist on server, queuing create", metaData.Id, metaData.FileName));
                        _metadataHandler.LogChange(metaData, ChangeType.Create);
                        if (metaData.Type == FileType.File)
                        {
                            _metadataHandler.LogChange(metaData, ChangeType.Ready);
                        }
                    }
                    else
                    {   //Start the file transferring immediately
                        TransmitUpdate(metaData.Id, null, ChangeType.Create, metaData.Type, false, false);
                    }
                }
                // Example: with 4 ids left, progress reports 25, 50, 75, 100.
                UpdateProgress(((++pos)/ _filetable.Keys.Count) * 100);
            }
        }

        /// <summary>
		/// Recurse through the directory and its subdirectories
		/// </summary>
        private void ScanDirectoryRecursive(string datapath, string parentid)
        {
            Dictionary<string, DirectoryEntry> filetable = new Dictionary<string, DirectoryEntry>(StringComparer.CurrentCultureIgnoreCase);  //populate from files
            Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);  //local FS folder names

            DirectoryIterator diterator = _userSession.SystemTools.GetDirectoryIterator(datapath, "*.*");
            foreach (DirectoryEntry info in diterator)
            {
                if (_aborted)
                    return;

                if (_metadataHandler.BackupExclusionCheck(info.FullName, info.IsDirectory, info.IsTemporary, true))
                    continue;

                if (info.IsSystemFile)
                    continue;  //Do not back up system files!

                filetable.Add(info.FullName, info);  //add to map of local FS objects
                if (info.IsDirectory)
                    folders.Add(info.FullName, null);  //Add to to-recurse table
            }

            //Load the children of the folder, will add more if folders discovered later
            List<IntegrityData> children = new List<IntegrityData>();
            if (_folders.ContainsKey(parentid))
                children = _folders[parentid];

            foreach (IntegrityData data in children)  //for each DB row found for current local folder
            {
                if (_aborted)
                    return;

                // _mapcount is the total row count, but only rows below scanned folders raise
                // _pos, so progress may stop short of 100.
                UpdateProgress(((_pos += 1)/_mapcount) * 100); // This isn't exact but wildly approximate

                string path = _pathTools.CombinePaths(datapath, data.Name);  //Create full local FS path
                // Database rows whose file is no longer on disk are skipped here, so they stay in
                // _maptable; Remove at the end of this loop takes matched entries out, leaving
                // only entries found on disk with no row.
                if (!filetable.ContainsKey(path))  //if not on client anymore
                {
                    continue;
                }

                if (data.Deleted)  // is deleted now = deleted on client since last scan
                {
                    string guid = _metadataHandler.LoadIdByParentIdAndName(parentid, data.Name, false);  //has someone new added a file with this name since last scan?
                    // A deleted row is restored only when no other live row has the same parent
                    // and name; otherwise it is skipped, stays in _maptable and is sent as a
                    // delete at the end of StartIntegrityCheck.
                    if (!guid.IsNullOrEmpty() && !guid.Equals(data.ID, StringComparison.OrdinalIgnoreCase))  // Duplicate file!!
                    {
                        LogEvent(string.Format("Live file already exists at {0}, Removing {1}", path, data.ID));
                        continue;
                    }
                    UpdateDB(data.ID, false);  //mark row as undeleted
                }
                else if(data.RowVersion.Length == 0)
                {
                    GardaliaFileData metaData = _metadataHandler.LoadFromDisk(data.ID);
                    if (!metaData.IsSynced && !metaData.ChangeLogContains(ChangeType.Create))
                        _metadataHandler.LogChange(metaData, ChangeType.Create);
                }

                filetable.Remove(path);  //processed local file, remove row from map
                _maptable.Remove(data.ID);  //so only deleted rows are unprocessed by the end
                if (data.Type == FileType.Folder)
                {
                    folders[path] = data.ID;  //update folders table with ID for folder, so can recurse
                }

                // Collects every id matched on disk; PerformIntegrityCheck later removes each id
                // the server lists, so whatever is left has no server copy and gets a create
                // queued.
                _filetable.Add(data.ID, path);  //add to map of Server-side rows, so can determine deletions later
            }

            //Create remaining files, which is what is left in FS,not in DB
            foreach (string path in filetable.Keys)
            {
                if (_aborted)
                    return;

                DirectoryEntry info = filetable[path];
                GardaliaFileData metaData = GardaliaFileData.CreateNewFileDataForPath(path);  // whether file/folder is not important currently here
                metaData.Backup = true;
                metaData.Hidden = false;
                metaData.ReadOnly = false;
                metaData.ParentId = parentid;
                metaData.ModifiedDate = info.LastWriteTime;
                if (!info.IsDirectory)
                {
                    metaData.Type = FileType.File;
                    metaData.Size = info.Length;
                }
                else
                    metaData.Type = FileType.Folder;

                try
                {
                    LogEvent(string.Format("Creating metadata for {0}", path));
                    metaData = _metadataHandler.CreateNewFileMetadata(metaData);
                    _filetable.Add(metaData.Id, path);
                    metaData.DontTransfer = false;
                    _metadataHandler.LogChange(metaData, ChangeType.Create);
                    if (metaData.Type == FileType.File)
                    {
                        _metadataHandler.LogChange(metaData, ChangeType.Ready);
                    }
                    else
                        folders[path] = metaData.Id;  //update folders table with ID for folder, so can recurse
                }
                catch (System.IO.IOException) { }   //s'ok!
            }

            foreach (string path in folders.Keys)  //recurse for folders in map, i.e. those for which we have an ID/ references for recusion
            {
                if (_aborted)
                    return;

                string id = folders[path];
                // A null id means a folder was on disk but neither matched a row nor got new
                // metadata (for example creation threw an IOException), so it cannot be a parent
                // and is not scanned.
                if (id != null)
                    ScanDirectoryRecursive(path, id);
                else
                {
                    Debug.WriteLine(string.Format("Skipping folder {0} as ID was null", path));
                }
            }
        }

        /// <summary>
        /// Compare what is on the client to what is listed on the server, and mark items accordingly.
        /// </summary>
        /// <param name="id">Server-side Id of backup root</param>
        private void ScanServerItems(string id)
        {
            foreach (FileId frfile in GetChildItems(id))  //server-side complete folder listing
            {
                // Any server item missing from _filetable is missing on the client, so it is
                // deleted on the server.
                if (!_filetable.ContainsKey(frfile.Id))  //local folder dosnt contain the server-side rowID its not on client anymore
                {
                    LogEvent(string.Format("File with ID {0} not found on client, deleting on server", frfile.Id));
                    TransmitUpdate(frfile.Id, null, ChangeType.Delete, FileType.File, false, true);
                    continue;
                }

                // Removing matched ids leaves only local items the server does not list, for the
                // cleanup loop.
                _filetable.Remove(frfile.Id);  //already processed, so remove from unprocessed
            }
        }

        /// <summary>
        /// Load entries from database, tables are required to be empty when calling.
        /// </summary>
        private void LoadAllBackupFiles()
        {
            // Load the entries into memory
            foreach (object[] row in _metadataHandler.LoadAllEntriesFromDB(true))
            {
                string id = ((Guid)row[0]).ToString("N");
                string parentId = ((Guid)row[1]).ToString("N");
                string name = row[2].ToString();
                bool isDeleted = Convert.ToBoolean(row[12]);
                FileType fileType = (FileType)(Int16)row[5];
                byte[] rowVersion = (byte[])row[4];
                bool isBackup = Convert.ToBoolean(row[11]);
                long dataId = Convert.ToInt64(row[20]);

                // Add throws on a duplicate id, which is why the tables must start empty.
                _maptable.Add(id, new IntegrityData(id, parentId, name, isDeleted, fileType, rowVersion));
                if (_folders.ContainsKey(parentId))
                {
                	_folders[parentId].Add(_maptable[id]);
                }
                else
                    _folders[parentId] = new List<IntegrityData>{_maptable[id]};

                // Only live, non-backup rows with a positive data id go in _datamap, grouped so
                // rows sharing a data id are listed together.
                if (!isDeleted && !isBackup && dataId > 0)
                {
                    if (_datamap.ContainsKey(dataId))
                        _datamap[dataId].Add(id);
                    else
                        _datamap[dataId] = new List<string>{id};
                }
            }
            // Stored as a double so the progress division in ScanDirectoryRecursive is not done as
            // integers.
            _mapcount = _maptable.Count;
        }

        /// <summary>
        /// Load all entries where ParentId = Guid.Empty, these are our backup roots, we double check the name is completely qualified.
        /// </summary>
        /// <returns>A populated Dictionary&lt;string, IntegrityData&gt;</returns>
        private Dictionary<string, IntegrityData> LoadRootFolders()
        {
            // Get a list of backup roots - all folders where _parentid == Guid.Empty, sorted by name
            Dictionary<string, IntegrityData> newFolderTable = new Dictionary<string, IntegrityData>(StringComparer.CurrentCultureIgnoreCase);
            foreach (object[] backupRoot in _metadataHandler.LoadAllBackupRoots())
            {
                string id = ((Guid)backupRoot[0]).ToString("N");
                // Roots missing from _maptable are dropped silently; deleted, unrooted or
                // duplicate-named ones are logged and dropped.
                if (_maptable.ContainsKey(id))  //is there a client-side folder to back up for this server-side one
                {
                    IntegrityData integrityData = _maptable[id];
                    if (integrityData.Deleted)
                    {LogEvent("This folder is marked as deleted, removing"); continue;}

                    if (!integrityData.Name.IsPathRooted())
                    {LogEvent(string.Format("{0} does not have a fully qualified name, removing", id)); continue;}

                    // Names are compared ignoring case, so two roots differing only in case count
                    // as one; the first one loaded is kept.
                    if (newFolderTable.ContainsKey(integrityData.Name))
                    {LogEvent("This folder is already being backed up, removing"); continue;}

                    newFolderTable.Add(integrityData.Name, integrityData);  //create new usable table and add file name->IntegrityData
                }
            }
            return newFolderTable;
        }
    }
}
