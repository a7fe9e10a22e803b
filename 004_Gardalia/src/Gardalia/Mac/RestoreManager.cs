/*
 * Drives restores for the Mac client: it signs in to the backup server through a connector, lists
 * backed-up computers, folder contents and file versions, and restores one file or a whole folder
 * tree. Each public call answers through ResponseHandler in a fixed order: ResponseStart, then the
 * arguments, then ResponseExecute and ResponseExecuteCompleted. A folder restore runs in three
 * steps: ParseGardalia walks the server tree into RestoreSet, the progress range is set from the
 * set's size, and StartFolderRestore downloads each entry under the chosen conflict strategy. A
 * conflict prompt blocks the restoring thread on ConflictResetEvent until HandleFileConflict,
 * called from the UI side, stores the answer and signals it. Cancel and error calls reach the
 * progress objects, which exist only while a restore runs.
 */
using System;
using System.Collections;
using System.Threading;
using System.Timers;
using System.Text;
using Gardalia.Exceptions;
using Gardalia.FileHandling;
using Gardalia.Interfaces;
using Gardalia.LogService;
using Gardalia.Restore.Interfaces;
using Gardalia.Restore.Utilities;
using Gardalia.Restore.Enumerations;
using Gardalia.Restore.Objects;
using Gardalia.Utils;
using RestoreUI.Localisation;

namespace Gardalia.Mac
{
    public class RestoreManager
    {
        #region Fields
        /// <summary>
        /// Static, so the signed-in state is shared by every RestoreManager instance;
        /// CheckCredentials sets it either way, and GetComputerList may set it to true by signing
        /// in again.
        /// </summary>
        private static bool _running = false;

        /// <summary>
        /// Passed to BuildRestoreTree as the directory ID when GetComputerList asks for the list of
        /// backed-up computers.
        /// </summary>
        public const string GARDALIA_COMPUTERLIST = "11111111111111111111111111111111";

        /// <summary>
        /// Answers to a file conflict prompt. HandleFileConflict casts the UI's integer straight to
        /// this enum, so member order fixes the codes: None is 0, OK 1, Cancel 2, and so on up to
        /// No at 7.
        /// </summary>
        public enum DialogResult
        {
            None,
            OK,
            Cancel,
            Abort,
            Retry,
            Ignore,
            Yes,
            No
        }

        private Gardalia.Interfaces.ISystemTools _systemTools;
        private IRestoreLogger _logger;

        /// <summary>
        /// Every server request of this class goes through this connector, which is created in the
        /// constructor.
        /// </summary>
        private IGardaliaConnector Connector = null;
        /// <summary>
        /// Decides how StartFolderRestore treats files that already exist locally; each
        /// StartRestoreFolder call replaces it with the mode passed in.
        /// </summary>
        private FileRestoreStatus FileRestoreStrategy = FileRestoreStatus.Prompt;

        private Gardalia.Restore.Utilities.RestoreModel RestoreModel;
        /// <summary>
        /// Holds the items of the current restore; both restore entry points call ClearRestoreSet
        /// before adding to it.
        /// </summary>
        private Gardalia.Restore.Utilities.RestoreSet RestoreSet;

        /// <summary>
        /// Starts unsignalled. StartFolderRestore waits on it after asking the UI about a conflict,
        /// and HandleFileConflict signals it once ConflictResult holds the answer.
        /// </summary>
        private ManualResetEvent ConflictResetEvent;
        private DialogResult ConflictResult;

        /// <summary>
        /// Non-null only while StartRestoreFolder or StartRestoreItem runs; the cancel and error
        /// handlers called from the UI reach the running restore through these.
        /// </summary>
        private RMFolderProgress FolderProgress;
        private RMFileProgress FileProgress;
        #endregion

        #region Properties

        /// <summary>
        /// Root returned by the last successful GetComputerList; its children are the backed-up
        /// computers.
        /// </summary>
        private Gardalia.Restore.Objects.File _file;
        public Gardalia.Restore.Objects.File File
        {
            get { return _file; }
            private set { _file = value; }
        }

        /// <summary>
        /// returns true if the restore session is logged in
        /// </summary>
        public bool Running
        {
            get { return _running; }
        }

        #endregion

        #region Constructor
        /// <summary>
        /// ConflictResetEvent is created before the session check, so the object is complete even
        /// when the method returns before its closing log line.
        /// </summary>
        public RestoreManager(Gardalia.Interfaces.ISystemTools systemTools, Gardalia.Restore.Interfaces.IRestoreLogger restoreLogger)
        {
            _systemTools = systemTools;
            _logger = restoreLogger;
            _logger.LogVerbose("RestoreManager: Begin...");

            this.RestoreSet = new Gardalia.Restore.Utilities.RestoreSet(_systemTools.UnicodePathTools);
            this.RestoreModel = new Gardalia.Restore.Utilities.RestoreModel(
                new Gardalia.Restore.Utilities.RestoreSetProxy(this.RestoreSet));

            Connector = new GardaliaRawConnector(_systemTools, _logger);
            // grab the server address from configuration, if possible
            Connector.LiveServer = MacClient.Configuration.StaticServerAddress;

            ConflictResetEvent = new ManualResetEvent(false);

            // With no user session or no session configuration the constructor stops here; only
            // the closing log entry is skipped, since all fields are already set.
            if ((LanveVan.Startup.UserSession == null || LanveVan.Startup.UserSession.Config == null))
            {
                return;
            }

            _logger.LogVerbose("RestoreManager: End");
        }
        #endregion

        #region Public methods
        /// <summary>
        /// The users the restore can sign in as, filled by FetchUserList: the one signed in, then
        /// the accounts the server links to it (their passwords are not known here).
        /// </summary>
        private System.Collections.Generic.List<User> _users = new System.Collections.Generic.List<User>();

        /// <summary>
        /// Rebuilds _users and returns their names; when not signed in, both stay empty. The
        /// signed-in user comes first, then the server's linked accounts. Any linked account whose
        /// name equals the signed-in one, ignoring case, is dropped, so a linked ADMIN is left out
        /// when signed in as admin.
        /// </summary>
        private string[] FetchUserList()
        {
            _users = new System.Collections.Generic.List<User>();
            if (_running)
            {
                _users.Add(new User { Username = _checkedUsername, Password = _checkedPassword });
                System.Collections.Generic.List<User> linked = new System.Collections.Generic.List<User>();
                Connector.GetUserList(ref linked, false);
                _users.AddRange(linked.FindAll(u => !string.Equals(u.Username, _checkedUsername, StringComparison.OrdinalIgnoreCase)));
            }
            return _users.ConvertAll(u => u.Username).ToArray();
        }

        /// <summary>
        /// Reads the _users list that FetchUserList built, so it must run after it. The result
        /// lines up by index with the user names, and an account with no known password gives an
        /// empty string.
        /// </summary>
        private string[] FetchPwdList()
        {
            return _users.ConvertAll(u => u.Password ?? string.Empty).ToArray();
        }

        private string _checkedUsername;
        private string _checkedPassword;

        /// <summary>
        /// Stores the credentials first so that FetchUserList can list them as the signed-in user.
        /// Both outcomes send the same response type, with login set to 1 or 0. On failure _running
        /// is false, so AllUsers and AllPwds go out as empty arrays. The connector's return value
        /// alone decides the outcome.
        /// </summary>
        public void CheckCredentials(string username, string password)
        {
            _checkedUsername = username;
            _checkedPassword = password;
            bool credentialsApproved;
            if (Connector.CheckCredentials(username, password, out credentialsApproved))
            {
                _running = true;
                ResponseHandler.ResponseStart(ResponseType.eRestoreCheckCredentialsResult, 0);
                ResponseHandler.ResponseSetIntArgument("login", 1);
                // AllUsers must be set before AllPwds, because FetchPwdList reads the list that
                // FetchUserList has just rebuilt.
                ResponseHandler.ResponseSetStringArrayArgument("AllUsers", FetchUserList());
                ResponseHandler.ResponseSetStringArrayArgument("AllPwds", FetchPwdList());
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
            }
            else
            {
                _running = false;
                ResponseHandler.ResponseStart(ResponseType.eRestoreCheckCredentialsResult, 0);
                ResponseHandler.ResponseSetIntArgument("login", 0);
                ResponseHandler.ResponseSetStringArrayArgument("AllUsers", FetchUserList());
                ResponseHandler.ResponseSetStringArrayArgument("AllPwds", FetchPwdList());
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
            }
        }

        /// <summary>
        /// Answers with the list of backed-up computers, one string per computer. If no session is
        /// signed in, it first tries to sign in with the username and password from the session
        /// configuration, and sends the failed response if that does not succeed.
        /// </summary>
        public void GetComputerList()
        {
            ///If restore session has been idle, re-connect automatically, using data from local configuration.xml (for username and password)
            if (!_running)
            {
                bool credentialsApprove;
                Gardalia.Interfaces.IConfiguration sessionConfig = LanveVan.Startup.UserSession.Config;
                if (this.Connector.CheckCredentials(sessionConfig.Username, sessionConfig.Password, out credentialsApprove))
                {
                    _running = true;
                }
            }

            //_running is set in CheckCredentials function
            if (!_running)
            {
                ResponseHandler.ResponseStart(ResponseType.eRestoreBackupComputerListFailed, 0);
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
                return;
            }

            Gardalia.Restore.Objects.File resultFile = null;
            // Set before every computer list request, so deleted computers are asked for and their
            // Deleted flag is passed on to the UI.
            Connector.ShowDeletedComputers = true;
            /// get backup computers (on the included ID)
            /// use the File methods of the RestoreModel as the return type
            try
            {
                Connector.BuildRestoreTree(RestoreManager.GARDALIA_COMPUTERLIST, ref resultFile, ObjectType.Directory,
                        false, false, null);
            }
            catch (Exception)
            {
                ResponseHandler.ResponseStart(ResponseType.eRestoreBackupComputerListFailed, 0);
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
                return;
            }

            this.File = resultFile;

            // With no computers, the response carries only count 0 and no backupList argument.
            if (this.File.Children.Count == 0)
            {
                ResponseHandler.ResponseStart(ResponseType.eRestoreBackupComputerList, 0);
                ResponseHandler.ResponseSetIntArgument("count", this.File.Children.Count);
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
                return;
            }

            // Each entry holds four fields, each followed by a newline: ID, ParentID, Name and
            // Deleted. For example, a computer with ID 42 under parent 7, named Office and not
            // deleted, gives "42\n7\nOffice\nFalse\n", because a bool appends as True or False.
            string[] list = new string[this.File.Children.Count];
            int cnum = 0;
            foreach(Gardalia.Restore.Objects.File file in this.File.Children)
            {
                StringBuilder line = new StringBuilder();
                line.Append(file.ID);
                line.Append("\n");
                line.Append(file.ParentID);
                line.Append("\n");
                line.Append(file.Name);
                line.Append("\n");
                line.Append(file.Deleted);
                line.Append("\n");
                list[cnum] = line.ToString();
                cnum++;
            }

            ResponseHandler.ResponseStart(ResponseType.eRestoreBackupComputerList, 0);
            ResponseHandler.ResponseSetIntArgument("count", this.File.Children.Count);
            ResponseHandler.ResponseSetStringArrayArgument("backupList", list);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
        }

        /// <summary>
        /// Lists the children of one backed-up folder for the UI. The requested ID is echoed as
        /// identifier on both success and failure, so the UI can match the answer to its request.
        /// </summary>
        public void GetBackupComputerDirectoryListing(string directoryID)
        {
            Gardalia.Restore.Objects.File resultFile = null;
            /// use the File methods of the RestoreModel as the return type
            try
            {
                Connector.BuildRestoreTree(
                    directoryID,
                    ref resultFile,
                    Gardalia.Restore.Enumerations.ObjectType.Directory,
                    false,
                    true,
                    null);
            }
            catch(Exception)
            {
                ResponseHandler.ResponseStart(ResponseType.eRestoreDirectoryListingFailed, 0);
                ResponseHandler.ResponseSetArgument("identifier", directoryID);
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
                return;
            }

            // Each child gives eleven newline-terminated fields, in this order: ID, ParentID,
            // Name, Uploaded, Type, RowVersion, Path, TimeStamp, Size, Deleted and DeletedDate. An
            // empty folder still sends a response, with count 0 and an empty list.
            string[] list = new string[resultFile.Children.Count];
            int cnum = 0;
            foreach (Gardalia.Restore.Objects.File file in resultFile.Children)
            {
                StringBuilder line = new StringBuilder();
                line.Append(file.ID);
                line.Append("\n");
                line.Append(file.ParentID);
                line.Append("\n");
                line.Append(file.Name);
                line.Append("\n");
                line.Append(file.Uploaded);
                line.Append("\n");
                line.Append(file.Type);
                line.Append("\n");
                line.Append(file.RowVersion);
                line.Append("\n");
                line.Append(file.Path);
                line.Append("\n");
                line.Append(file.TimeStamp);
                line.Append("\n");
                line.Append(file.Size);
                line.Append("\n");
                line.Append(file.Deleted);
                line.Append("\n");
                line.Append(file.DeletedDate);
                line.Append("\n");
                list[cnum] = line.ToString();
                cnum++;
            }

            ResponseHandler.ResponseStart(ResponseType.eRestoreDirectoryListing, 0);
            ResponseHandler.ResponseSetIntArgument("count", resultFile.Children.Count);
            ResponseHandler.ResponseSetStringArrayArgument("directoryList", list);
            ResponseHandler.ResponseSetArgument("identifier", directoryID);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
        }

        /// <summary>
        /// Only sets the connector's ShowDeleted flag; GetComputerList sets ShowDeletedComputers
        /// separately on its own.
        /// </summary>
        public void SetShowDeleted(bool value)
        {
            this.Connector.ShowDeleted = value;
        }

        /// <summary>
        /// Restores a single item: it builds a File from the UI's arguments, makes it the only
        /// entry of RestoreSet, and downloads it while RMFileProgress reports progress. dataID is
        /// parsed before the try block, so a value that is not a whole number throws to the caller
        /// before anything is restored. Errors during the download are logged, and End is still
        /// called on the progress object.
        /// </summary>
        public void StartRestoreItem(string itemID, string backupName, string backupPath,
            string selectedFolderName, string dataID, bool deleted, bool uploaded)
        {
            Gardalia.Restore.Objects.File fileInfo = new Gardalia.Restore.Objects.File(
                _systemTools.UnicodePathTools)
            {
                ID = itemID,
                Name = backupName,
                Path = selectedFolderName,
                SelectedFolderName = selectedFolderName,
                DataID = Int64.Parse(dataID),
                Deleted = deleted,
                Uploaded = uploaded
            };
            // A deleted item with DataID 0 gets the current local time as its deletion date.
            if (deleted && (fileInfo.DataID == 0))
                fileInfo.DeletedDate = DateTime.Now;
            Reporter.Init();

            // Clear the last restore set
            RestoreSet.ClearRestoreSet();

            // Add the new file to restore to the restore set
            RestoreSet.IncludePathForRestore(fileInfo, selectedFolderName);

            // Object to report progress to
            FileProgress = new RMFileProgress();

            try
            {
                FileProgress.Begin();
                StartFileRestore(FileProgress);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc);
            }
            finally
            {
                if (FileProgress != null)
                    FileProgress.End();
            }

            // Cleared once the restore ends, so FileProgress is only set while a single-file
            // restore runs.
            FileProgress = null;
        }

        /// <summary>
        /// Downloads each RestoreSet entry through the connector, checking the abort flag that
        /// HandleRestoreCancel sets before each one.
        /// </summary>
        private void StartFileRestore(IFileProgressCallback callback)
        {
            // Process each object in the restore set - will be just one
            foreach (RestoreObject restoreObject in RestoreSet.Values)
            {
                if (callback.IsAborting)
                    break;

                Connector.GetFileDataByID(restoreObject.File, true, callback);
            }
        }

        /// <summary>
        /// Restores a whole backed-up folder into selectedFolderName. fileConflictMode is cast
        /// straight to FileRestoreStatus and decides what happens to files that already exist
        /// locally. The progress object gets the folder ID and target path before ParseGardalia
        /// runs, because it reads them from the callback. Any exception is logged, and End still
        /// runs.
        /// </summary>
        public void StartRestoreFolder(string itemID, string backupName, string backupPath,
            string selectedFolderName, int fileConflictMode, bool promptForErrors)
        {
            Gardalia.Restore.Objects.File fileInfo = new Gardalia.Restore.Objects.File(
                _systemTools.UnicodePathTools)
            {
                ID = itemID,
                Name = backupName,
                Path = selectedFolderName,
                SelectedFolderName = selectedFolderName
            };
            Reporter.Init();

            // Clear the last restore set
            RestoreSet.ClearRestoreSet();

            // Object to report progress to
            FolderProgress = new RMFolderProgress();
            IFolderProgressCallback callback = FolderProgress;

            FolderProgress.PromptOnFileSystemErrors = promptForErrors;
            FolderProgress.GardaliaFolderID = itemID;
            FolderProgress.OriginalPath = backupPath;
            FolderProgress.DefaultPath = selectedFolderName;
            FolderProgress.TargetRestorePath = selectedFolderName;
            FileRestoreStrategy = (FileRestoreStatus)fileConflictMode;

            try
            {
                callback.Begin();
                ParseGardalia(callback);
                // The range is set only after ParseGardalia, because the total is known only once
                // the restore set is filled.
                callback.SetRangeComplete(0, RestoreSet.TotalPathCount());
                StartFolderRestore(callback);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc);
            }
            finally
            {
                if (callback != null)
                    callback.End();
            }

            FolderProgress = null;
        }

        /// <summary>
        /// Fills RestoreSet from the server tree of the folder in callback.GardaliaFolderID. Type 1
        /// entries are added as files under the target path. Type 2 entries are fetched as their
        /// own tree and walked by GenerateFileList. Entries of any other type are ignored. A break
        /// inside the switch only leaves the switch, so a skipped entry is logged and the loop goes
        /// on to the next one.
        /// </summary>
        private void ParseGardalia(IFolderProgressCallback callback)
        {
            Gardalia.Restore.Objects.File top = null;
            Connector.BuildRestoreTree(callback.GardaliaFolderID, ref top, ObjectType.Directory, false, true, callback);
            foreach (Gardalia.Restore.Objects.File file in top.Children)
            {
                if (callback.IsAborting)
                    break;

                switch (file.Type)
                {
                    case 1:
                        string filePath = _systemTools.UnicodePathTools.CombinePaths(callback.TargetRestorePath, file.Name);
                        if (!IsInsideFolder(callback.TargetRestorePath, filePath))
                        {
                            Reporter.AddLogEntry(file.ID, filePath, "Skipped", "Invalid file name");
                            break;
                        }
                        RestoreSet.IncludePathForRestore(file, filePath);
                        break;
                    case 2:
                        string folderPath = _systemTools.UnicodePathTools.CombinePaths(callback.TargetRestorePath, file.Name);
                        if (!IsInsideFolder(callback.TargetRestorePath, folderPath))
                        {
                            Reporter.AddLogEntry(file.ID, folderPath, "Skipped", "Invalid folder name");
                            break;
                        }
                        Gardalia.Restore.Objects.File Folders = null;
                        Connector.BuildRestoreTree(file.ID, ref Folders, ObjectType.Directory, true, true, callback);
                        GenerateFileList(callback, folderPath, Folders);
                        break;
                }
            }
        }

        /// <summary>
        /// Only forwards to ParseFiles, which does the walk.
        /// </summary>
        private void GenerateFileList(IRestoreProgress Callback, string Path, Gardalia.Restore.Objects.File Files)
        {
            ParseFiles(Callback, Path, Files);
        }

        /// <summary>
        /// Walks one folder tree depth first. It adds every Type 1 entry to RestoreSet under its
        /// combined path and recurses into every other entry as a folder. Each child's path is
        /// built from its parent's path, so nesting on the server becomes nesting under the target
        /// folder. Names that would land outside the parent folder are logged as skipped, and their
        /// subtrees are not visited.
        /// </summary>
        private void ParseFiles(IRestoreProgress Callback, string Path, Gardalia.Restore.Objects.File Files)
        {
            foreach (Gardalia.Restore.Objects.File OItem in Files.Children)
            {
                if (Callback.IsAborting)
                    break;

                string itemPath = _systemTools.UnicodePathTools.CombinePaths(Path, OItem.Name);
                if (!IsInsideFolder(Path, itemPath))
                {
                    Reporter.AddLogEntry(OItem.ID, itemPath, "Skipped",
                        OItem.Type == 1 ? "Invalid file name" : "Invalid folder name");
                    continue;
                }

                if (OItem.Type == 1)
                {
                    RestoreSet.IncludePathForRestore(OItem, itemPath);
                }
                else
                {
                    ParseFiles(Callback, itemPath, OItem);
                }
            }
        }

        /// <summary>
        /// Tells whether path resolves to a location under basePath. Both go through GetFullPath,
        /// so .. parts are resolved, and the root gets exactly one trailing separator. With base
        /// /r/Restore, the name ../x resolves to /r/x and fails. /r/RestoreOld also fails, because
        /// the root compared is /r/Restore/. A path equal to the base fails too. An empty base
        /// means the current directory, and the comparison is case sensitive.
        /// </summary>
        private static bool IsInsideFolder(string basePath, string path)
        {
            string root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(basePath) ? Environment.CurrentDirectory : basePath)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.Ordinal);
        }

        /// <summary>
        /// Downloads every RestoreSet entry in order, applying FileRestoreStrategy to files that
        /// already exist locally. skipAll and yesAll hold the prompt's answers for all remaining
        /// files and last only for this call.
        /// </summary>
        private void StartFolderRestore(IFolderProgressCallback callback)
        {
            bool skipAll = false;
            bool yesAll = false;

            // Process each object in the restore set
            foreach (RestoreObject restoreObject in RestoreSet.Values)
            {
                // On abort, every restore object that has no log entry yet, matched by ID, is
                // logged as cancelled with its size, and then the loop ends; objects that already
                // have a log entry keep it.
                if (callback.IsAborting)
                {
                    foreach (RestoreObject restoreObjectRemaining in RestoreSet.Values)
                    {
                        bool bfound = false;
                        foreach (LogEntry le in Reporter.LogEntries)
                        {
                            if (le.ID == restoreObjectRemaining.ID)
                            {
                                bfound = true;
                                break;
                            }
                        }
                        if (!bfound)
                        {
                            Reporter.AddLogEntry(restoreObjectRemaining.ID, restoreObjectRemaining.File.FullName,
                                "Cancelled", "Cancelled by user", restoreObjectRemaining.File.Size);
                        }
                    }
                    break;
                }

                // Counted before the decision, so skipped files also advance the progress.
                callback.IncrementComplete(1);

                // The Always mode, or an earlier Retry answer, downloads without looking at the
                // local file.
                if (yesAll || FileRestoreStrategy == FileRestoreStatus.Always)
                {
                    Connector.GetFileDataByID(restoreObject.File, true, callback);
                }
                else
                {
                    // Files missing locally are downloaded in every mode; only existing files go
                    // through Never, Newer or the prompt.
                    if (System.IO.File.Exists(restoreObject.File.FullName))
                    {
                        if (skipAll || FileRestoreStrategy == FileRestoreStatus.Never)
                        {
                            Reporter.AddLogEntry(restoreObject.File.ID, restoreObject.File.FullName, "Skipped",
                                "Local file already exists");
                        }
                        else if (FileRestoreStrategy == FileRestoreStatus.Newer)
                        {
                            // Restore if the backed up file is newer than the local one
                            System.IO.FileInfo fileInfo = new System.IO.FileInfo(restoreObject.File.FullName);
                            // Downloads only when the local write time, in UTC, is earlier than
                            // the backup's TimeStamp; equal times count as up to date.
                            if (DateTime.Compare(fileInfo.LastWriteTimeUtc, restoreObject.File.TimeStamp) < 0)
                            {
                                Connector.GetFileDataByID(restoreObject.File, true, callback);
                            }
                            else
                            {
                                Reporter.AddLogEntry(restoreObject.File.ID, restoreObject.File.FullName, "Skipped",
                                    "Local file is more up to date");
                            }
                        }
                        else
                        {
                            // The prompt case: the UI is asked through a conflict response, and
                            // this thread blocks until HandleFileConflict answers.
                            ResponseHandler.ResponseStart(ResponseType.eRestoreShowConflictGUI, 0);
                            ResponseHandler.ResponseSetArgument("filename", restoreObject.File.FullName);
                            ResponseHandler.ResponseExecute();
                            ResponseHandler.ResponseExecuteCompleted();
                            // Wait on the result to avoid error overlap
                            ConflictResetEvent.WaitOne();
                            // A ManualResetEvent stays signalled after Set, so it is reset here;
                            // without the reset, the next conflict would not wait and would reuse
                            // the old answer.
                            ConflictResetEvent.Reset();
                            // OK skips this file and logs it. Yes restores it. Retry restores it
                            // and every later conflicting file. Abort skips every later existing
                            // file, and Cancel ends the whole restore at once without logging the
                            // rest. After Abort this file is neither restored nor logged, and
                            // None, Ignore and No do nothing for it.
                            switch (ConflictResult)
                            {
                                case DialogResult.OK:
                                    Reporter.AddLogEntry(restoreObject.File.ID, restoreObject.File.FullName, "Skipped",
                                        "User skipped restore");
                                    break;
                                case DialogResult.Abort:
                                    skipAll = true;
                                    break;
                                case DialogResult.Yes:
                                    Connector.GetFileDataByID(restoreObject.File, true, callback);
                                    break;
                                case DialogResult.Retry:
                                    Connector.GetFileDataByID(restoreObject.File, true, callback);
                                    yesAll = true;
                                    break;
                                case DialogResult.Cancel:
                                    return;
                            }
                        }
                    }
                    else
                    {
                        Connector.GetFileDataByID(restoreObject.File, true, callback);
                    }
                }
            }
        }
        #endregion

        #region Public interface for communicating from C# WxWidgets UI to C#/Mono
        /// <summary>
        /// Must be called from a thread other than the one running StartFolderRestore, which is
        /// blocked on the event. The result is stored before Set, so the woken thread reads the new
        /// answer.
        /// </summary>
        public void HandleFileConflict(int result)
        {
            this.ConflictResult = (DialogResult)result;
            this.ConflictResetEvent.Set();
        }

        /// <summary>
        /// FolderProgress exists only while StartRestoreFolder runs, so this is only for errors
        /// raised during a folder restore.
        /// </summary>
        public void HandleFileError(int result)
        {
            FolderProgress.HandleFileError(result);
        }

        public int GetRestoreReportCount()
        {
            ArrayList logEntries = Reporter.LogEntries;
            return logEntries.Count;
        }

        /// <summary>
        /// Returns null for an index outside the report; otherwise it returns five strings in this
        /// order: path, status, size, message and timestamp.
        /// </summary>
        public string[] GetRestoreReportItemAtIndex(int i)
        {
            ArrayList logEntries = Reporter.LogEntries;
            if(i < 0 || i >= logEntries.Count)
                return null;

            // ID is not transmitted. It is however not needed, since downloads are persisted until done.
            LogEntry log = ((LogEntry)logEntries[i]);
            return new string[]{
                log.Path,
                log.Status,
                log.Size.ToString(),
                log.Message,
                log.Timestamp.ToString()
            };
            
        }

        /// <summary>
        /// fileMode 1 aborts a single-file restore. Any other value aborts a folder restore and
        /// adds one report entry with the localised cancel texts. The connector is reset afterwards
        /// in both cases.
        /// </summary>
        public void HandleRestoreCancel(int fileMode)
        {
            if(fileMode == 1)
                FileProgress.IsAborting = true;
            else
            {
                FolderProgress.IsAborting = true;
                Reporter.AddLogEntry(string.Empty, LocalisationManager.GetString("FolderProgress_FileNameNA"),
                    LocalisationManager.GetString("Common_RestoreCancelled"), LocalisationManager.GetString("FolderProgress_CancelledByUser"), 0);
            }
            Connector.Reset();
        }

        /// <summary>
        /// Answers with every stored version of one item. Each entry has the same eleven fields as
        /// a directory listing followed by VersionNumber and DataID, thirteen in all, each ending
        /// with a newline. With no versions, only count 0 and the identifier are sent.
        /// </summary>
        public void GetFileVersions(string itemID, string backupName, string backupPath)
        {
            Gardalia.Restore.Objects.File fileInfo = new Gardalia.Restore.Objects.File
                (_systemTools.UnicodePathTools)
                {
                    ID = itemID,
                    Name = backupName,
                    Path = backupPath
                };
            Gardalia.Restore.Objects.File resultFile = null;
            Connector.GetAllVersions(itemID, ref resultFile, false);

            if (resultFile.Children.Count < 1) {
                ResponseHandler.ResponseStart(ResponseType.eRestoreFileVersions, 0);
                ResponseHandler.ResponseSetIntArgument("count", 0);
                ResponseHandler.ResponseSetArgument("identifier", itemID);
                ResponseHandler.ResponseExecute();
                ResponseHandler.ResponseExecuteCompleted();
                return;
            }

            string[] list = new string[resultFile.Children.Count];
            int cnum = 0;
            foreach (Gardalia.Restore.Objects.File file in resultFile.Children)
            {
                StringBuilder line = new StringBuilder();
                line.Append(file.ID);
                line.Append("\n");
                line.Append(file.ParentID);
                line.Append("\n");
                line.Append(file.Name);
                line.Append("\n");
                line.Append(file.Uploaded);
                line.Append("\n");
                line.Append(file.Type);
                line.Append("\n");
                line.Append(file.RowVersion);
                line.Append("\n");
                line.Append(file.Path);
                line.Append("\n");
                line.Append(file.TimeStamp);
                line.Append("\n");
                line.Append(file.Size);
                line.Append("\n");
                line.Append(file.Deleted);
                line.Append("\n");
                line.Append(file.DeletedDate);
                line.Append("\n");
                line.Append(file.VersionNumber);
                line.Append("\n");
                line.Append(file.DataID);
                line.Append("\n");
                list[cnum] = line.ToString();
                cnum++;
            }

            ResponseHandler.ResponseStart(ResponseType.eRestoreFileVersions, 0);
            ResponseHandler.ResponseSetIntArgument("count", resultFile.Children.Count);
            ResponseHandler.ResponseSetStringArrayArgument("filelist", list);
            ResponseHandler.ResponseSetArgument("identifier", itemID);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
        }

        /// <summary>
        /// Gives six newline-terminated values for the report summary: files restored, files not
        /// restored, whether there were errors, elapsed time, whether the restore was cancelled,
        /// and total bytes.
        /// </summary>
        public string GetRestoreReportStatistics()
        {
            StringBuilder stats = new StringBuilder();
            stats.Append(Reporter.FilesRestored);
            stats.Append("\n");
            stats.Append(Reporter.FilesNotRestored);
            stats.Append("\n");
            stats.Append(Reporter.HasErrors);
            stats.Append("\n");
            stats.Append(Reporter.GetTimeSpan().ToString());
            stats.Append("\n");
            stats.Append(Reporter.IsCancelled);
            stats.Append("\n");
            stats.Append(Reporter.TotalBytes);
            stats.Append("\n");

            return stats.ToString();
        }
        #endregion

        /// <summary>
        /// Maps an exception to a localised message by its type. The checks run in order and the
        /// first match wins; any other type keeps its own Message. Missing files and missing
        /// folders share one message.
        /// </summary>
        public static string ReadableExceptionMessage(Exception exc)
        {
            string result = exc.Message;
            if (exc is NullReferenceException)
                result = LocalisationManager.GetString("Common_Exception_NullReference");
            else if (exc is System.Net.Sockets.SocketException)
                result = LocalisationManager.GetString("Common_Exception_Socket");
            else if (exc is HandshakeException)
                result = LocalisationManager.GetString("Common_Exception_Handshake");
            else if (exc is TransmissionFailedException)
                result = LocalisationManager.GetString("Common_Exception_TransmissionFailed");
            else if (exc is GardaliaException)
                result = LocalisationManager.GetString("Common_Exception_Gardalia");
            else if (exc is System.IO.FileNotFoundException || exc is System.IO.DirectoryNotFoundException)
                result = LocalisationManager.GetString("Common_Exception_Volume");
            return result;
        }
    }
}
