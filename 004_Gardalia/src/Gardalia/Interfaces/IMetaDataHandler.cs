using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
    //
    // Summary:
    //     Interface to define a metadata handler.
    public interface IMetaDataHandler : ILogName, IRunnable
    {
        // Summary:
        //     Gets the server exclusions.
        //
        // Value:
        //     The server exclusions.
        BackupExclusion[] ServerExclusions { get; }

        // Summary:
        //     Gets the excluded file extensions.
        //
        // Value:
        //     The excluded extensions.
        List<LocalBackupExclusions> ExcludedExtensions { get; }

        // Summary:
        //     Gets the root id for the associated drive.
        //
        // Value:
        //     The root id.
        string RootId { get; }

        // Summary:
        //     Gets the Backup roots exclusion filename extension.
        //
        // Value:
        //     The exclusion extension.
        string ExclusionExtension { get; }

        // Summary:
        //     Gets the root data path for this drive.
        //
        // Value:
        //     The base path.
        string BasePath { get; }

        // Summary:
        //     Gets or sets a value indicating whether the map path has been created.
        //
        // Value:
        //     <c>true</c> if [map path created]; otherwise, <c>false</c>.
        bool MapPathCreated { get; set; }

        // Summary:
        //     Gets the current backup set.
        //
        // Value:
        //     The backup set.
        IBackupSet BackupSet { get; }

        /// <summary>
        /// Tracks files skipped during backup, with their count and byte total.
        /// </summary>
        ISkippedFileManager SkippedFileManager { get; }

        // Summary:
        //     Gets the excluded peer list.
        //
        // Returns:
        //     The excluded peers.
        string[] GetExcludedPeers();

        //
        // Summary:
        //     Writes the excluded peer list.
        //
        // Parameters:
        //   peers:
        void WriteExcludedPeerList(string[] peers);

        // Summary:
        //     Reads the backup roots.
        //
        // Returns:
        //     Collection.
        ICollection ReadBackupRoots();

        // Summary:
        //     Checks for root id mismatch and repairs internals appropriately.
        //
        // Returns:
        //     If internals rebuilt.
        bool CheckAndRepairInternals();

        // Summary:
        //     Attempts to locate and retrieve data for a given backup root path.
        //
        // Parameters:
        //   path:
        //
        // Returns:
        //     GardaliaFileData.
        GardaliaFileData GetBackupRootFromPath(string path);

        // Summary:
        //     Creates a proxy of the current backup set.
        //
        // Returns:
        //     IBackupSetProxy.
        IBackupSetProxy CreateBackupSetProxy();

        // Summary:
        //     Adds a backed up folder.
        //
        // Parameters:
        //   backup:
        //     The backup.
        //
        // Returns:
        //     IBackupRoot.
        IBackupRoot AddBackedUpFolder(GardaliaFileData backup);

        // Summary:
        //     Removes a backed up folder.
        //
        // Parameters:
        //   dataPath:
        //     The data path.
        //
        // Returns:
        //     IBackupRoot.
        IBackupRoot RemoveBackedUpFolder(string dataPath);

        // Summary:
        //     Clears the backup roots.
        void ClearBackupRoots();

        // Summary:
        //     Loads the backup metadata.
        void LoadBackupMetadata();

        // Summary:
        //     Commits the new backupset.
        //
        // Parameters:
        //   newBackupSet:
        void CommitBackupSet(IBackupSet newBackupSet);

        // Summary:
        //     Commits the new backupset with progress dialog
        //
        // Parameters:
        //   newBackupSet:
        //
        //   progressDlg:
        void CommitBackupSet(IBackupSet newBackupSet, IFileProgress progressDlg);

        // Summary:
        //     Applies the backup set changes.
        //
        // Parameters:
        //   changes:
        //
        //   progressDlg:
        void ApplyBackupSetChanges(BackupSetChanges changes, IFileProgress progressDlg);

        // Summary:
        //     Moves a file or folder to a new parent and name.
        //
        // Parameters:
        //   fileData:
        //
        //   newParent:
        //
        //   newName:
        void MoveFileItem(GardaliaFileData fileData, GardaliaFileData newParent, string newName);

        // Summary:
        //     Sets the state of the download flags.
        //
        // Parameters:
        //   fileid:
        //     The fileid.
        //
        //   downloading:
        //     if set to <c>true</c> [downloading].
        //
        //   online:
        //     if set to <c>true</c> [online].
        void SetDownloadState(string fileid, bool downloading, bool online, long dataid);

        /// <summary>
        /// Overload taking the metadata object instead of its file id.
        /// </summary>
        void SetDownloadState(GardaliaFileData fileData, bool downloading, bool online, long dataid);

        // Summary:
        //     Gets the size in bytes of the specified file.
        //
        // Parameters:
        //   fileData:
        long GetFileSize(GardaliaFileData fileData, bool resync);

        /// <summary>
        /// Overload of GetFileSize without the resync flag.
        /// </summary>
        long GetFileSize(GardaliaFileData fileData);

        // Summary:
        //     Resets data and encryption properties to zero.
        //
        // Parameters:
        //   fileData:
        //     The file data.
        void ClearFile(GardaliaFileData fileData);

        // Summary:
        //     Recursively creates all directories required by the specified path to
        //     object.
        //
        // Parameters:
        //   path:
        //
        // Returns:
        //     System.String.
        string CreatePathToObject(string path);

        // Summary:
        //     Creates the new file or folder metadata.
        //
        // Parameters:
        //   relPath:
        //
        //   type:
        //
        // Returns:
        //     GardaliaFileData.
        GardaliaFileData CreateNewFileMetadata(string relPath, FileType type);

        /// <summary>
        /// Creates metadata from an existing data object instead of a relative path and type.
        /// </summary>
        GardaliaFileData CreateNewFileMetadata(GardaliaFileData fileData);

        /// <summary>
        /// deleteitem also removes the item itself; notify controls whether the change is
        /// announced.
        /// </summary>
        void DeleteFileMetaData(string id, bool deleteitem, bool notify);

        /// <summary>
        /// Overload without the notify flag.
        /// </summary>
        void DeleteFileMetaData(string id, bool deleteitem);

        //
        // Summary:
        //     Logs the change onto the change stack.
        //
        // Parameters:
        //   path:
        void LogChange(string path, ChangeType type, string oldname, string oldparentid);

        /// <summary>
        /// Overloads without oldname and oldparentid are for change types that are not moves or
        /// renames.
        /// </summary>
        void LogChange(string path, ChangeType type);

        /// <summary>
        /// Overload taking the metadata object instead of a path.
        /// </summary>
        void LogChange(GardaliaFileData fileData, ChangeType type);

        /// <summary>
        /// oldname and oldparentid carry the prior location so a move or rename can be replayed.
        /// </summary>
        void LogChange(GardaliaFileData fileData, ChangeType type, string oldname, string oldparentid);

        // Summary:
        //     Aborts the change stack rebuild thread.
        void AbortRebuildThread();

        // Summary:
        //     Rebuilds the change stack.
        //
        // Parameters:
        //   justRebuild:
        void RebuildChangeStack(bool justRebuild);

        // Summary:
        //     Updates the id of the item.
        void UpdateFileId(string oldid, string newid);

        /// <summary>
        /// Overload taking the current metadata object instead of the old id.
        /// </summary>
        void UpdateFileId(GardaliaFileData currentData, string newid);

        //
        // Summary:
        //     Updates the map entry.
        //
        // Parameters:
        //   id:
        void UpdateMapEntry(string id, string parentid, string name, string path);

        // Summary:
        //     Switches the mapping info around for the two ids.
        //
        // Parameters:
        //   fileid1:
        //
        //   fileid2:
        void SwitchFileLocations(string fileid1, string fileid2);

        // Summary:
        //     Moves or renames the actual file/folder on the filesystem.
        //
        // Parameters:
        //   oldPath:
        //
        //   newPath:
        void MovePhysicalItem(string oldPath, string newPath);

        /// <summary>
        /// downloading marks the new object as still being filled by a transfer.
        /// </summary>
        void CreateNewFilesystemObject(Objects.File file, bool downloading);

        // summary:
        //     Determines if a file / folder exists under the specified parentid
        //
        // parameters:
        //   parentid:
        //
        //   name:
        //
        // returns:
        //     true if exists; false otherwise
        bool FileExistsUnderParentId(string parentid, string name);

        /// <summary>
        /// Looks up metadata by parent id and name, the same key used by FileExistsUnderParentId.
        /// </summary>
        GardaliaFileData GetMetadataByParentIdAndName(string parentid, string name);

        /// <summary>
        /// Reports whether the folder's children differ from what was last recorded.
        /// </summary>
        bool HaveChildrenChanged(GardaliaFileData fileData);

        /// <summary>
        /// True when metadata is stored for the path, whether or not the physical item exists.
        /// </summary>
        bool HasMetaData(string path);

        // Summary:
        //     Determines whether the specified directory is empty.
        //
        // Parameters:
        //   path:
        //
        // Returns:
        //     true if empty
        bool IsDirectoryEmpty(string path);

        /// <summary>
        /// Checks the real filesystem rather than the metadata store.
        /// </summary>
        bool PhysicalItemExists(string path);
        /// <summary>
        /// Overload resolving the path from metadata.
        /// </summary>
        bool PhysicalItemExists(GardaliaFileData fileData);

        //
        // Summary:
        //     Stores the hashinfo against the specified id.
        //
        // Parameters:
        //   id:
        //
        //   hash:
        //
        //   crc:
        //
        //   filesize:
        //
        //   modifiedDate:
        void StoreHash(string id, string hash, uint crc, long filesize, DateTime modifiedDate);

        // Summary:
        //     Gets the child items for the specified file.
        //
        // Parameters:
        //   fileData:
        //
        // Returns:
        //     GardaliaFileData[].
        GardaliaFileData[] GetChildItems(GardaliaFileData fileData);

        /// <summary>
        /// Changes the shown state of the file to live.
        /// </summary>
        void ShowFileAsLive(GardaliaFileData fileData);

        /// <summary>
        /// Changes the shown state of the file to online.
        /// </summary>
        void ShowFileAsOnline(GardaliaFileData fileData);

        /// <summary>
        /// Changes the shown state of the file to changed.
        /// </summary>
        void ShowFileAsChanged(GardaliaFileData fileData);

        // Summary:
        //     Gets a thumbnail for the specified file.
        //
        // Parameters:
        //   fileData:
        //     The file data.
        //
        // Returns:
        //     System.Byte[].
        byte[] GetThumbnail(GardaliaFileData fileData);

        //
        // Summary:
        //     Saves the fileinformation to file.
        void SaveFileData(GardaliaFileData fileData);

        /// <summary>
        /// One data id can be shared by several files, so this returns an array.
        /// </summary>
        GardaliaFileData[] GetFilesByDataid(long dataid);

        /// <summary>
        /// Resolves metadata from a path rather than an id.
        /// </summary>
        GardaliaFileData GetFileDataByPath(string path);

        //
        // Summary:
        //     Gets the fileinformation from file.
        //
        // Parameters:
        //   id:
        //
        // Returns:
        GardaliaFileData LoadFileData(string id);

        /// <summary>
        /// Reads metadata straight from disk, unlike LoadFileData.
        /// </summary>
        GardaliaFileData LoadFromDisk(string id);

        // Summary:
        //     Opens the data file for reading, writing or creating.
        //
        // Parameters:
        //   path:
        //
        //   create:
        //
        //   write:
        //
        // Returns:
        //     Stream.
        Stream OpenFile(string path, bool create, bool write, bool UseEncryption);

        /// <summary>
        /// Opens a stream for the data file of the metadata object.
        /// </summary>
        Stream OpenFile(GardaliaFileData fileData, bool create, bool write);
        /// <summary>
        /// Opens the data file of the metadata object for reading.
        /// </summary>
        Stream OpenFile(GardaliaFileData fileData);
        /// <summary>
        /// Same, with an explicit path.
        /// </summary>
        Stream OpenFile(GardaliaFileData fileData, bool create, bool write, string path);

        /// <summary>
        /// Writes metadata to disk, unlike SaveFileData.
        /// </summary>
        void SaveFileDataReal(GardaliaFileData fileData);

        /// <summary>
        /// The three arrays are matched by index: files[i] moves under newParents[i] as
        /// newNames[i].
        /// </summary>
        void MoveMultipleFiles(GardaliaFileData[] files, GardaliaFileData[] newParents, string[] newNames);

        /// <summary>
        /// Takes a relative path; GetParentIdFromFullPath takes a full path.
        /// </summary>
        string GetParentId(string path);

        /// <summary>
        /// Full-path form of GetParentId.
        /// </summary>
        string GetParentIdFromFullPath(string path);

        /// <summary>
        /// Resolves the file id stored for a path.
        /// </summary>
        string GetFileIdFromPath(string path);

        // Summary:
        //     returns true if the file metadata defines a file that should be transfered
        //
        // Parameters:
        //   fileData:
        //
        // Returns:
        bool ShouldTransfer(GardaliaFileData fileData);

        /// <summary>
        /// Must be paired with LeaveLockedSection, even on failure, or later entries block.
        /// </summary>
        void EnterLockedSection();
        /// <summary>
        /// Releases the section taken by EnterLockedSection.
        /// </summary>
        void LeaveLockedSection();

        /// <summary>
        /// Finds the id of the backup root that holds the path.
        /// </summary>
        string GetBackupRootId(string path);

        /// <summary>
        /// Returns every id known to this handler.
        /// </summary>
        List<string> GetIDList();

        /// <summary>
        /// Turns a full path into one relative to BasePath.
        /// </summary>
        string GetRelativePath(string path);

        /// <summary>
        /// Turns a stored path into the form shown to the user.
        /// </summary>
        string GetUserPath(string path);

        /// <summary>
        /// Fills the path fields of the metadata object.
        /// </summary>
        void PopulatePaths(GardaliaFileData fileData);

        /// <summary>
        /// Writes the given list of dirty ids.
        /// </summary>
        void DumpDirtyIds(List<string> ids);

        /// <summary>
        /// Strips the metadata extension from a metadata file path.
        /// </summary>
        string RemoveMetaExtension(string metaPath);

        /// <summary>
        /// Both values are in bytes; remainingSize is what is left to back up.
        /// </summary>
        void GetBackupSize(out long totalSize, out long remainingSize);

        /// <summary>
        /// Reads a stored setting by name.
        /// </summary>
        string RetrieveSettingValue(string setting);

        /// <summary>
        /// Stores a setting by name.
        /// </summary>
        void UpdateSetting(string setting, string value);

        /// <summary>
        /// fromPresync is true when the call comes from the presync stage.
        /// </summary>
        void SetTeamFolderPermissions(List<TeamFolderMapping> mappings, bool fromPresync);

        /// <summary>
        /// Reports whether the path is read-only under team folder permissions.
        /// </summary>
        bool IsPathReadonly(string path);
        /// <summary>
        /// returnForRoot chooses the result given for the root itself.
        /// </summary>
        bool IsPathReadonly(string path, bool returnForRoot);

        /// <summary>
        /// True when the path is a retained team folder.
        /// </summary>
        bool IsPathRetainedTeamFolder(string path);

        /// <summary>
        /// Reports whether the user can reach the folder.
        /// </summary>
        bool HasAcessToFolder(string path);

        /// <summary>
        /// Returns the team folder permissions for the root id.
        /// </summary>
        TeamFolderPermissions GetPermissionForRootId(string rootid);

        /// <summary>
        /// Returns how many team folders are known.
        /// </summary>
        int GetTeamFolderCount();

        /// <summary>
        /// Returns the icon path to use in the folder's desktop.ini.
        /// </summary>
        string GetIconPathForDesktopIni(string path);

        /// <summary>
        /// Recreates snapshots needed by current backups.
        /// </summary>
        void RecreateRequiredSnapshots();

        //
        // Summary:
        //     Checks the backup file details.
        //
        // Parameters:
        //   fileData:
        //     The file data.
        //
        // Returns:
        //     true if exists and matches.
        bool CheckBackupFileDetails(GardaliaFileData fileData);
        /// <summary>
        /// Checks existence only, unlike CheckBackupFileDetails, which also compares details.
        /// </summary>
        bool CheckBackupFileExists(GardaliaFileData fileData);

        /// <summary>
        /// Returns false when the file is missing; the out values count only when it returns true.
        /// </summary>
        bool GetBackupFileDetails(GardaliaFileData fileData, out long size, out DateTime LastWriteTime);

        /// <summary>
        /// isFolder is passed because the length rule may differ for folders.
        /// </summary>
        bool CheckPathLength(string relativePath, bool isFolder);

        /// <summary>
        /// isTemporary marks a temporary item; addCreateObject also records the create.
        /// </summary>
        Stream CreateItemOnDrive(GardaliaFileData fileData, bool isTemporary, bool addCreateObject);

        /// <summary>
        /// Creates the data item for an id at a path with the given type.
        /// </summary>
        void CreateDataItem(string id, string path, FileType type);

        /// <summary>
        /// A null argument leaves that attribute or time unchanged.
        /// </summary>
        void SetFileAttributes(GardaliaFileData fileData, bool? Hidden, bool? ReadOnly, bool? Temporary, DateTime? CreationTime, DateTime? LastAccess, DateTime? LastWrite);

        /// <summary>
        /// mask filters the enumerated names.
        /// </summary>
        IEnumerationContext GetEnumerationContext(string relativePath, string mask);

        /// <summary>
        /// Returns the creation, access and write times of the item.
        /// </summary>
        void GetFileTimes(GardaliaFileData fileData, out DateTime CreationTime, out DateTime LastAccessTime, out DateTime LastWriteTime);

        /// <summary>
        /// Deletes the physical item only.
        /// </summary>
        void DeleteFilesystemItem(GardaliaFileData fileData);

        /// <summary>
        /// Renames the physical item in place.
        /// </summary>
        void MoveFilesystemItem(GardaliaFileData fileData, string NewName);

        /// <summary>
        /// isBackup picks the backup handler rather than the sync one.
        /// </summary>
        IIntegrityCheckHandler GetIntegrityHandler(bool isBackup);

        /// <summary>
        /// Checks internal exclusions only.
        /// </summary>
        bool InternalBackupExclusionCheck(GardaliaFileData fileData);

        /// <summary>
        /// A null isTemporary leaves temporary status out of the check; checkClientExclusions adds
        /// local client exclusions.
        /// </summary>
        bool BackupExclusionCheck(string fullDataPath, bool isFolder, bool? isTemporary, bool checkClientExclusions);

        /// <summary>
        /// Deletes a backup file or folder within the scan context.
        /// </summary>
        void DeleteBackupFileOrFolder(string path, ScanContext context);

        /// <summary>
        /// Returns a scanner for the context; recurseSubFolders also walks subfolders.
        /// </summary>
        FolderScanBase GetFolderScanner(ScanContext context, IUserSession userSession, bool recurseSubFolders);

        // Summary:
        //     Determines whether the specified file / folder has children.
        //
        // Parameters:
        //   fileData:
        //     The file data.
        //
        // Returns:
        //     <c>true</c> if the specified file data has children; otherwise, <c>false</c>.
        bool HasChildren(GardaliaFileData fileData);

        /// <summary>
        /// Takes the partial config as raw file contents.
        /// </summary>
        void SetPartialConfig(string fileContents);

        /// <summary>
        /// Replaces the server backup exclusions.
        /// </summary>
        void SetBackupExclusions(List<BackupExclusion> exclusions);

        /// <summary>
        /// rule is meaningful only when this returns true.
        /// </summary>
        bool ShouldAttemptPartialUpload(GardaliaFileData _filedata, out PartialUploadRule rule);

        /// <summary>
        /// Sets the root id used for the briefcase.
        /// </summary>
        void SetBriefcaseRootId(string rootid);

        /// <summary>
        /// Loads the stored list of root nodes.
        /// </summary>
        List<string> LoadRootNodes();

        /// <summary>
        /// Saves the list of root nodes.
        /// </summary>
        void SaveRootNodes(List<string> rootNodes);

        /// <summary>
        /// Marks files again so they are downloaded.
        /// </summary>
        void RemarkFilesForDownload();

        /// <summary>
        /// Replaces the local exclusions.
        /// </summary>
        void UpdateLocalBackupExclusions(List<LocalBackupExclusions> exclusions);

        /// <summary>
        /// NeedEncrypting picks files to encrypt; false picks files to decrypt.
        /// </summary>
        List<string> GetFilesToCrypt(bool NeedEncrypting);

        /// <summary>
        /// Cancels crypto work for one file.
        /// </summary>
        void CancelCrypto(GardaliaFileData fileData);

        /// <summary>
        /// Aborts crypto by id and path.
        /// </summary>
        void AbortCrypto(string id, string path);

        /// <summary>
        /// Stops crypto processing.
        /// </summary>
        void StopCrypto();

        /// <summary>
        /// With waitUntilStarted set, the call blocks until crypto has started.
        /// </summary>
        void StartCrypto(bool waitUntilStarted = false);

        /// <summary>
        /// Remaining crypto work for the direction chosen by NeedEncrypting.
        /// </summary>
        long GetCryptoRemaining(bool NeedEncrypting);
    }
}
