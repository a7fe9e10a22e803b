/*
 * Carries out the Mac client's briefcase actions on synced items: keep online, store locally, open
 * or upload an item now, and queue local files and folders for upload. Incoming paths pass through
 * NormalizeFilename and are resolved to GardaliaFileData through the session's MetadataHandler.
 * Folders are walked depth-first through GetChildItems, and an exception on one child does not
 * stop its siblings. Each change is saved to metadata, then shown through the ShowFileAs* calls,
 * and any needed transfer is handed to the SynchronisationHandler. An optional IFileProgress
 * dialog shows each item's name as it is handled.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MacClient.MacWrappers
{
	/// <summary>
	/// Holds no state of its own; every action reads and writes through the IUserSession passed in,
	/// so one instance can serve any session.
	/// </summary>
	class BriefcaseFileHelpers : Gardalia.Interfaces.ILogName
	{
		public BriefcaseFileHelpers()
		{
		}

		/// <summary>
		/// Fixed name required by ILogName; it is the same for every instance.
		/// </summary>
		public string LogName {
			get {
				const string logName = "BriefcaseFileHelpers";
				return logName;
			}
		}

        /// <summary>
        /// Marks each listed path, or every file under each listed folder, as kept online. The
        /// dialog may be null, and fileList must not be null.
        /// </summary>
        public void OnKeepFileOnline(IFileProgress dlg, String[] fileList, Gardalia.Interfaces.IUserSession userSession)
        {
			foreach (String file in fileList)
			{
                String filename = NormalizeFilename(file);

				Gardalia.Objects.GardaliaFileData fileData = userSession.MetadataHandler.GetFileDataByPath(filename);
				// A path with no metadata entry is skipped with no message, so unknown paths in a
				// mixed selection do not block the rest.
				if (fileData == null)
					continue; // File does not exist

                if (fileData.Type == FileType.Folder)
                {
					StoreOnlineRecursive(fileData, dlg, userSession);
                }
                else
                {
					StoreItemOnline(fileData, dlg, userSession);
                }
			}
			
			// The dialog is closed only after every listed path has been handled.
			if (dlg != null)
				dlg.CloseForm();
		}

		/// <summary>
		/// An item with a null Path skips the access check and is shown by FileName; any other
		/// folder without access is skipped together with its whole subtree.
		/// </summary>
		void StoreOnlineRecursive(Gardalia.Objects.GardaliaFileData fileData, IFileProgress dlg, Gardalia.Interfaces.IUserSession userSession) {
			if (fileData.Path != null && !userSession.MetadataHandler.HasAcessToFolder(fileData.Path))
				return;

			if (dlg != null)
				dlg.SetFilename(fileData.Path == null ? fileData.FileName : userSession.FileSystem.DriveLetter + fileData.Path);

			Gardalia.Objects.GardaliaFileData[] childItems = userSession.MetadataHandler.GetChildItems(fileData);
			// The try wraps each child, so an exception on one file or subfolder leaves its
			// siblings to be processed.
			foreach (Gardalia.Objects.GardaliaFileData childFd in childItems)
                try {
                    if (childFd.Type == FileType.Folder)
                    {
                        StoreOnlineRecursive(childFd, dlg, userSession);
                    }
                    else
                    {
                        StoreItemOnline(childFd, dlg, userSession);
                    }
                } catch {
                    // If we can't mark this file online, continue marking the rest of the files online
                }
		}

        /// <summary>
        /// Turns one file into an online-only entry: it stops any download, drops the local copy
        /// when nothing local is waiting to go up, saves, and refreshes how the file is shown.
        /// Exceptions are logged, not thrown.
        /// </summary>
        void StoreItemOnline(Gardalia.Objects.GardaliaFileData fileData, IFileProgress dlg, Gardalia.Interfaces.IUserSession userSession) {
			try {
				if (dlg != null)
					dlg.SetFilename(fileData.Path == null ? fileData.FileName : userSession.FileSystem.DriveLetter + fileData.Path);

                // An id the Coordinator reports as in use is left untouched, and a log line
                // records the skip.
                if (userSession.Coordinator.IsIdInUse(fileData.Id)) {
                    userSession.LogEvent(this, "Skipping StoreItemOnline for " + fileData.Id);
                    return;
                }

				// The old Online value is read before it is overwritten, because it picks which
				// Show call runs at the end.
				bool isOnline = fileData.Online;
				fileData.Online = true;
				fileData.Downloading = false;
				fileData.DownloadPref = DownloadPreference.KeepOnline;
                // A running download is aborted and its temporary files removed, so a
                // half-finished transfer cannot bring the local copy back.
                userSession.SynchronisationHandler.AbortDownload(fileData.Id, false, false);
				userSession.DownloadHandler.ClearTemporaryFiles(fileData.Id);

				// Local content is cleared only when the change log holds no Contents or Upload
				// entry, so edits not yet sent are kept. Resetting DataId, Hash and FullChecksum
				// marks the entry as having no local data.
				if (!fileData.ChangeLogContains(ChangeType.Contents) && !fileData.ChangeLogContains(ChangeType.Upload)) {
                    userSession.MetadataHandler.ClearFile(fileData);
					fileData.DataId = 0;
					fileData.Hash = null;
					fileData.FullChecksum = 0;
				}
      
				userSession.MetadataHandler.SaveFileDataReal(fileData);

				// A file that was local becomes online-only; a file already online is shown as
				// changed, so its state is refreshed.
				if (!isOnline)
					userSession.MetadataHandler.ShowFileAsOnline(fileData);
                else
                    userSession.MetadataHandler.ShowFileAsChanged(fileData);
			} catch (Exception e) {
				userSession.LogEvent(this, e.ToString());
			}
        }

        /// <summary>
        /// Same walk as OnKeepFileOnline, but toward local copies. One try covers the whole loop,
        /// so an exception stops the remaining paths and CloseForm is not reached.
        /// </summary>
        public void OnStoreFileLocally(IFileProgress dlg, String[] fileList, Gardalia.Interfaces.IUserSession userSession)
        {
            try {
				foreach (String file in fileList)
				{
                    String filename = NormalizeFilename(file);

					Gardalia.Objects.GardaliaFileData fileData = userSession.MetadataHandler.GetFileDataByPath(filename);
					if (fileData == null)
						continue; // File does not exist

					if (fileData.Type == FileType.Folder)
					{
						StoreLocallyRecursive(fileData, dlg, userSession);
					}
					else
					{
						StoreItemLocally(fileData, dlg, userSession);
					}
				}
			
				if (dlg != null)
					dlg.CloseForm();
			} catch (Exception e) {
				userSession.LogEvent(this, e.ToString());
			}
        }

		/// <summary>
		/// Mirrors StoreOnlineRecursive: same access rule, same null-Path display and same
		/// per-child exception handling.
		/// </summary>
		void StoreLocallyRecursive(Gardalia.Objects.GardaliaFileData fileData, IFileProgress dlg, Gardalia.Interfaces.IUserSession userSession) {
			if (fileData.Path != null && !userSession.MetadataHandler.HasAcessToFolder(fileData.Path))
				return;

			if (dlg != null)
				dlg.SetFilename(fileData.Path == null ? fileData.FileName : userSession.FileSystem.DriveLetter + fileData.Path);

			Gardalia.Objects.GardaliaFileData[] childItems = userSession.MetadataHandler.GetChildItems(fileData);
			foreach (Gardalia.Objects.GardaliaFileData childFd in childItems)
                try {
                    if (childFd.Type == FileType.Folder)
                    {
                        StoreLocallyRecursive(childFd, dlg, userSession);
                    }
                    else
                    {
                        StoreItemLocally(childFd, dlg, userSession);
                    }
                } catch {
                    // If we can't mark this file local, continue marking the rest of the files
                }
		}

        /// <summary>
        /// Makes one file live locally, either at once or after a download.
        /// </summary>
        void StoreItemLocally(Gardalia.Objects.GardaliaFileData fileData, IFileProgress dlg, Gardalia.Interfaces.IUserSession userSession)
        {
			if (dlg != null)
				dlg.SetFilename(fileData.Path == null ? fileData.FileName : userSession.FileSystem.DriveLetter + fileData.Path);

			// Pending Contents changes mean a local copy is already there, so the file is marked
			// live with Online false and no download is queued.
			if (fileData.ChangeLogContains(ChangeType.Contents)) {
				fileData.Online = false;
				fileData.Downloading = false;
				fileData.DownloadPref = DownloadPreference.Download;

				userSession.MetadataHandler.SaveFileDataReal(fileData);
				userSession.MetadataHandler.ShowFileAsLive(fileData);
			}
			else {
                // Update our download preference
                // Queue for download if it's the first time
                fileData.Downloading = true;
				fileData.DownloadPref = DownloadPreference.Download;
                userSession.MetadataHandler.SaveFileDataReal(fileData);

				// Otherwise the entry is saved as Downloading before it is queued, and stays shown
				// as changed until the download finishes.
				userSession.SynchronisationHandler.QueueForDownload(fileData);

                // Show the file as changed, not live
				userSession.MetadataHandler.ShowFileAsChanged(fileData);
			}
        }

        /// <summary>
        /// Handles opening a file chosen from the online view. It returns a transfer object only
        /// when a download or upload is queued to run next, and null in every other case. isOffline
        /// reports whether the needed direction of sync is offline.
        /// </summary>
        public IDataTransferObject OnOpenOnlineFile(string filepath, FileOpenOptions options, bool alwaysuseselection, Gardalia.Interfaces.IUserSession userSession, out bool isOffline)
        {
            // Set to true first, so a path with no metadata also returns with isOffline true; it
            // is cleared once the entry is found.
            isOffline = true;

            Gardalia.Objects.GardaliaFileData filedata = userSession.MetadataHandler.GetFileDataByPath(filepath);

            if (filedata == null)
            {
                Gardalia.Mac.Logging.LogNormal("OnOpenOnlineFile Unable to find filedata for path " + filepath);
                return null;
            }

            isOffline = false;

			switch (options)
			{

				case FileOpenOptions.OpenOnline:
                    // With alwaysuseselection, the chosen option is saved as the default for later
                    // opens.
                    if (alwaysuseselection)
                        userSession.Config.OpenOnlineFilePreference = options;

                    // Open the alogin's website and view the file we've just clicked
                    if (userSession.Account == null || string.IsNullOrEmpty(userSession.Account.SubDomain) || string.IsNullOrEmpty(userSession.Account.AutoLogin)) {
                        // Can't do this so open the default website
                        try {
                            // The response calls run in a fixed order: start, set the url
                            // argument, execute, then complete. Errors from them are swallowed.
                            Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eOpenURL, 0);
                            Gardalia.Mac.ResponseHandler.ResponseSetArgument("url", string.Format("http://www.{0}", userSession.Config.BaseDomain));
                            Gardalia.Mac.ResponseHandler.ResponseExecute();
                            Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
                        } catch {
                        }
                    } else {
                        Gardalia.Objects.Account account = userSession.Account;
                        string accountSite = string.Format("{0}://{1}.{2}/alogin/{3}/item/{4}",
                                                                account.BrandId < 10000 ? "https" : "http", 
                                                                account.SubDomain, 
                                                                userSession.Config.BaseDomain, 
                                                                account.AutoLogin,
                                                                filedata.Id);

                        try {
                            Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eOpenURL, 0);
                            Gardalia.Mac.ResponseHandler.ResponseSetArgument("url", accountSite);
                            Gardalia.Mac.ResponseHandler.ResponseExecute();
                            Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
                        } catch {
                        }
                    }
					return null;

				case FileOpenOptions.OpenLocal:
                    if (alwaysuseselection)
                        userSession.Config.OpenOnlineFilePreference = options;

                    // If the file is stored locally - tell the system to open the filename
                    // If the file has local changes - update metadata to mark the file as live
                    // Otherwise - queue the file to be downloaded next
					Gardalia.Objects.GardaliaFileData fileDataClone = userSession.MetadataHandler.LoadFileData(filedata.Id);
					// The entry is reloaded by Id and the checks run in order: a missing or
					// deleted entry gives null, downloads offline sets isOffline, and a non-online
					// file is opened directly.
					if (fileDataClone == null || fileDataClone.Deleted) {
						return null;
					}
					else if (!userSession.SynchronisationHandler.DownloadsOnline) {
						isOffline = true;
						return null;
					}
					else if (!fileDataClone.Online) {
						// Online false means the content is already stored locally, so it is
						// opened in place.
						OpenFile(fileDataClone, userSession);
						return null;
					}
					else if (fileDataClone.ChangeLogContains(ChangeType.Contents)) {
                        // Pending content changes mean the local data is newer, so the file
                        // becomes live with no download.
                        fileDataClone.Online = false; // Set the file as live
						fileDataClone.Downloading = false;
						fileDataClone.DownloadPref = DownloadPreference.Download;
                        userSession.MetadataHandler.SaveFileData(fileDataClone);
                        userSession.MetadataHandler.ShowFileAsLive(fileDataClone);
						return null;
					}
					else {
						// The last case sets the download preference, marks the entry as
						// downloading, and asks for it to go to the front of the download queue.
						fileDataClone.DownloadPref = DownloadPreference.Download;
                        userSession.MetadataHandler.SaveFileData(fileDataClone);
						userSession.MetadataHandler.SetDownloadState(filedata.Id, true, filedata.Online, 0);

						IDataTransferObject dto;
						// The transfer object is returned only when QueueForDownloadNext reports
						// success.
						if (userSession.SynchronisationHandler.QueueForDownloadNext(fileDataClone, out dto))
							return dto;
						
						return null;
					}

				case FileOpenOptions.UploadNow:
					// Upload now needs a live entry and uploads online; only a file with pending
					// Contents changes is queued, and any other file returns null.
					Gardalia.Objects.GardaliaFileData fileData = userSession.MetadataHandler.LoadFileData(filedata.Id);
					if (fileData == null || fileData.Deleted) {
						return null;
					}
					else if (!userSession.SynchronisationHandler.UploadsOnline) {
						isOffline = true;
						return null;
					}
					else if (fileData.ChangeLogContains(ChangeType.Contents)) {
						// The file goes to the front of the upload queue, and its transfer object
						// is returned on success.
						IDataTransferObject dto;
						if (userSession.SynchronisationHandler.QueueForUploadNext(fileData, out dto))
							return dto;
						
						return null;
					}
					else {
						return null;
					}
				default:
					return null;
			}
        }

        /// <summary>
        /// Creates metadata entries for local paths copied into location, logs each file for upload
        /// and recurses into folders. parentid becomes the ParentId of every new entry at this
        /// level.
        /// </summary>
        public void QueueFilesForUpload(IEnumerable<String> paths, String location, String parentid, Boolean deleteOriginals, Boolean cacheLocally, IFileProgress sender, Gardalia.Interfaces.IUserSession userSession)
        {
            try {
				foreach (String oldpath in paths) {
					// Names starting with "." are skipped, and so is a folder's whole content when
					// the folder name starts with a dot.
					if (Path.GetFileName(oldpath).StartsWith("."))
						continue; // Ignore dot files

					if (sender != null)
						sender.SetFilename(oldpath);

					// Any path that is not an existing directory is treated as a file, including a
					// path that no longer exists.
					FileType filetype = Directory.Exists(oldpath) ? FileType.Folder : FileType.File;

                    //
					// Confirm a filedata entry for this item doesn't exist and
                    // create one or use the existing one
                    //
					String newpath = Path.Combine(location, Path.GetFileName(oldpath));
					// The target path is looked up by its relative form to decide among three
					// cases: create a new entry, merge into an existing folder, or pick a numbered
					// name.
					Gardalia.Objects.GardaliaFileData fileData = userSession.MetadataHandler.GetFileDataByPath(userSession.MetadataHandler.GetRelativePath(newpath));

                    // A deleted entry at the target path counts as free, so a new entry is created
                    // there.
                    if (fileData == null || fileData.Deleted)
                    {
                        // Create the folder/file entry
                        String id = Guid.NewGuid().ToString("N");
                        // The new id is a GUID in "N" format, 32 hex digits with no dashes, and is
                        // used both for the data item and for the metadata.
                        userSession.MetadataHandler.CreateDataItem(id, newpath, filetype);

                        long fileSize = 0;
						if (filetype == FileType.File) {
							FileInfo fInfo = new FileInfo(oldpath);
							if (fInfo.Exists)
								fileSize = fInfo.Length;
						}

                        // Files start online, with a download preference that follows
                        // cacheLocally. Folders get preference None, size 0 and ModifiedDate
                        // MinValue.
                        fileData = new Gardalia.Objects.GardaliaFileData(newpath, id)
                        {
                            ParentId = parentid,
                            Online = filetype == FileType.File,
                            Downloading = false,
                            DownloadPref = filetype == FileType.Folder ? DownloadPreference.None 
									: cacheLocally ? DownloadPreference.Download : DownloadPreference.KeepOnline,
                            Hidden = false,
                            ReadOnly = false,
                            ShareId = 0,
                            ModifiedDate = filetype == FileType.File ? File.GetLastWriteTime(oldpath) : DateTime.MinValue,
                            ShareType = ShareType.None,
                            Type = filetype,
                            Size = fileSize
                        };

                        // The entry returned by CreateNewFileMetadata replaces the local object,
                        // so every later call uses what was stored.
                        fileData = userSession.MetadataHandler.CreateNewFileMetadata(fileData);
						// Files are announced with a ".ld" suffix and folders with none, matching
						// the suffix NormalizeFilename removes.
						userSession.SystemTools.NotifyFileAdded(userSession.MetadataHandler.GetUserPath(newpath) + (fileData.Type == FileType.Folder ? "" : ".ld"), fileData.Type == FileType.Folder, !fileData.Backup);

                        userSession.MetadataHandler.LogChange(fileData, ChangeType.Create);

						if (filetype == FileType.File) {
	                        // The Upload change records the source path and deleteOriginals as a
	                        // string, so the transfer can find the file later.
	                        userSession.MetadataHandler.LogChange(fileData, ChangeType.Upload, oldpath, deleteOriginals.ToString());
                        }
						else {
							String[] filesAndFolders = Directory.GetFileSystemEntries(oldpath);
							// The new folder's id becomes the parent for its children, and the
							// target location moves one level down.
							QueueFilesForUpload(filesAndFolders, Path.Combine(location, Path.GetFileName(oldpath)), id, deleteOriginals, cacheLocally, sender, userSession);
						}
					}
					else if (fileData.Type == filetype && filetype == FileType.Folder) {
						// Folder exists with the same name and the type matches, recurse into it
						String[] filesAndFolders = Directory.GetFileSystemEntries(oldpath);
						// An existing folder with the same name is merged: its children are added
						// under the existing id, and no new entry is made.
						QueueFilesForUpload(filesAndFolders, Path.Combine(location, Path.GetFileName(oldpath)), fileData.Id, deleteOriginals,cacheLocally, sender, userSession);
					}
					else {
						// Either the types don't match or they do match, but it's a file
						// Either way, grab a new name based on this name
						int iIndex = 1;
						// Numbering starts at 2 because of the pre-increment. If "report.pdf" is
						// taken, "report (2).pdf" is tried, then "report (3).pdf", until a lookup
						// returns null; here a deleted entry also counts as taken.
						String newnewpath = "";
						while (fileData != null) {
							newnewpath = Path.Combine(location, string.Format("{0} ({1}){2}", 
								Path.GetFileNameWithoutExtension(newpath), 
								++iIndex,
								(Path.HasExtension(newpath) ? Path.GetExtension(newpath) : "")));

							fileData = userSession.MetadataHandler.GetFileDataByPath(userSession.MetadataHandler.GetRelativePath(newnewpath));
						}
						newpath = newnewpath;

                        // Create a folder/file for this
                        String id = Guid.NewGuid().ToString("N");
                        // From here on the steps match the new-entry branch, but they use the
                        // numbered path.
                        userSession.MetadataHandler.CreateDataItem(id, newpath, filetype);

                        long fileSize = 0;
						if (filetype == FileType.File) {
							FileInfo fInfo = new FileInfo(oldpath);
							if (fInfo.Exists)
								fileSize = fInfo.Length;
						}

                        fileData = new Gardalia.Objects.GardaliaFileData(newpath, id)
                        {
                            ParentId = parentid,
                            Online = filetype == FileType.File,
                            Downloading = false,
                            DownloadPref = filetype == FileType.Folder ? DownloadPreference.None 
									: cacheLocally ? DownloadPreference.Download : DownloadPreference.KeepOnline,
                            Hidden = false,
                            ReadOnly = false,
                            ShareId = 0,
                            ModifiedDate = filetype == FileType.File ? File.GetLastWriteTime(oldpath) : DateTime.MinValue,
                            ShareType = ShareType.None,
                            Type = filetype,
                            Size = fileSize
                        };

                        fileData = userSession.MetadataHandler.CreateNewFileMetadata(fileData);
						userSession.SystemTools.NotifyFileAdded(userSession.MetadataHandler.GetUserPath(newpath) + (fileData.Type == FileType.Folder ? "" : ".ld"), fileData.Type == FileType.Folder, !fileData.Backup);

                        userSession.MetadataHandler.LogChange(fileData, ChangeType.Create);

						if (filetype == FileType.File) {
	                        userSession.MetadataHandler.LogChange(fileData, ChangeType.Upload, oldpath, deleteOriginals.ToString());
                        }
						else {
							String[] filesAndFolders = Directory.GetFileSystemEntries(oldpath);
							// Children go under the numbered folder path, not under the original
							// name.
							QueueFilesForUpload(filesAndFolders, newpath, id, deleteOriginals, cacheLocally, sender, userSession);
						}
					}
				}
			} catch (Exception e) {
				// Each call has its own try, so a failure inside a subfolder ends only that
				// subfolder's call; its caller goes on with its remaining paths.
				userSession.LogEvent(this, e.ToString());
			}
        }

        /// <summary>
        /// Reloads the entry by id and asks the host to open its Path; a missing or deleted entry
        /// does nothing, and errors are only logged.
        /// </summary>
        void OpenFile(Gardalia.Objects.GardaliaFileData filedata, Gardalia.Interfaces.IUserSession userSession)
		{
			try {
				Gardalia.Objects.GardaliaFileData fileData = userSession.MetadataHandler.LoadFileData(filedata.Id);
				if (fileData == null || fileData.Deleted) {
					// Failure, entry is deleted
					return;
				}

                // Same four-step response order as the URL opening, but with eOpenFile and a
                // "filename" argument.
                Gardalia.Mac.ResponseHandler.ResponseStart(Gardalia.Mac.ResponseType.eOpenFile, 0);
                Gardalia.Mac.ResponseHandler.ResponseSetArgument("filename", fileData.Path);
                Gardalia.Mac.ResponseHandler.ResponseExecute();
                Gardalia.Mac.ResponseHandler.ResponseExecuteCompleted();
			} catch (Exception ex) {
                Gardalia.Mac.Logging.LogError("BriefcaseFileHelpers:OpenFile: exception opening \"{0}\":\n{1}", filedata.Path, ex.ToString());
			}
		}

        /// <summary>
        /// Any run of leading backslashes is cut down to one. For example, three leading
        /// backslashes become two and then one, and the loop stops there. A trailing ".ld" is then
        /// removed.
        /// </summary>
        private static String NormalizeFilename(String filename)
        {
            // Remove leading backslashes
            while (filename.StartsWith("\\\\"))
            {
                filename = filename.Remove(0, 1);
            }

            // Remove .ld
            if (filename.EndsWith(".ld"))
            {
                // For example, "doc.txt.ld" becomes "doc.txt".
                filename = filename.Substring(0, filename.Length - 3);
            }

            return filename;
        }
    }
}
