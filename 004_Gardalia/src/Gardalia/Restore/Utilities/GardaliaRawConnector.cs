/*
 * Runs restores against a backup server over two socket connections. The control socket, opened to
 * LiveServer by Authenticate, carries credential checks, user lists, folder listings and requests
 * for a transfer server. The data socket, opened to that transfer server, carries version queries
 * and file downloads. Each request is an object passed to SocketClient.Send, and its results are
 * read back from that same object afterwards. Authenticate must run first, because every other
 * path uses CommsSocket. Scans and downloads may run on a worker thread, but the caller always
 * joins it, and progress goes out through an optional IRestoreProgress wrapped in RestoreState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Runtime.InteropServices;
using Gardalia.Database.Objects;
using Gardalia.Database;
using Gardalia.SocketClient;
using Gardalia.Objects;
using Gardalia.Restore.CommsObjects;
using Gardalia.Restore.Enumerations;
using Gardalia.Restore.Interfaces;
using Gardalia.Restore.Objects;
using Gardalia.Objects.Services;
using Gardalia.Objects.Security;
using Gardalia.Interfaces;
using Gardalia.Crypto;

using File = Gardalia.Restore.Objects.File;
namespace Gardalia.Restore.Utilities
{
    /// <summary>
    /// Most requests are retried up to MAX_RETRYS times with short pauses. Scan failures show up as
    /// IsDamaged on the File node, while download failures are reported through
    /// OnFileDownloadComplete with an error message.
    /// </summary>
    public class GardaliaRawConnector : IGardaliaConnector
    {
        public const string GARDALIA_COMPUTERLIST = "11111111111111111111111111111111";
        /// <summary>
        /// Sets the attempt count for every retry loop in this class except the outer download
        /// loop. In most loops a failed attempt is followed by a 250 ms sleep, so four failed
        /// TransferObject requests take about one second before an error is reported.
        /// </summary>
        public const int MAX_RETRYS = 4;

        private readonly ISystemTools _systemTools;
        private readonly IRestoreLogger _logger;

        /// <summary>
        /// Pairs the File node being scanned or downloaded with an optional progress callback, so
        /// that a single object can be passed as the thread start parameter. Every forwarding
        /// method does nothing when Callback is null.
        /// </summary>
        class RestoreState
        {
            public RestoreState(File file, IRestoreProgress callback)
            {
                File = file;
                Callback = callback;
            }

            public void OnFileDownloadStart(object sender, FileDownloadChunkEventArgs e)
            {
                if (Callback != null)
                    Callback.OnFileDownloadStart(sender, e);
            }

            public void OnFileDownloadComplete(object sender, FileDownloadCompleteEventArgs e)
            {
                if (Callback != null)
                    Callback.OnFileDownloadComplete(sender, e);
            }

            public void OnFileDownloadChunk(object sender, FileDownloadChunkEventArgs e)
            {
                if (Callback != null)
                    Callback.OnFileDownloadChunk(sender, e);
            }

            public void OnRestoreEntryRead(object sender, RestoreEntryReadEventArgs e)
            {
                if (Callback != null)
                    Callback.OnRestoreEntryRead(sender, e);
            }

            public void OnClearBrokenDownload(object sender, File file) {
                if(this.Callback != null) {
                    Callback.OnClearBrokenDownload(sender, file);
                }
            }

            public File File;
            public IRestoreProgress Callback;

            /// <summary>
            /// Is false whenever there is no callback, so a scan or download started without an
            /// IRestoreProgress can't be aborted.
            /// </summary>
            public bool IsAborting
            {
                get { return Callback != null && Callback.IsAborting; }
            }
        }

        /// <summary>
        /// Carries authentication, user lists, folder listings and transfer server requests. It is
        /// replaced each time Authenticate runs.
        /// </summary>
        SocketClient.SocketClient CommsSocket = null;
        /// <summary>
        /// Points at the transfer server and carries version and download requests. It is kept
        /// between downloads while ReconnectData is false and reopened otherwise.
        /// </summary>
        SocketClient.SocketClient DataSocket = null;

        /// <summary>
        /// Holds the most recently started worker threads. Only FileDownload is joined by Reset.
        /// </summary>
        Thread Scanning = null;
        Thread FileDownload = null;

        /// <summary>
        /// Set by Authenticate and handed out by CommsOnAuthenticationRequired whenever a socket
        /// asks for login details.
        /// </summary>
        string Username = string.Empty;
        string Password = string.Empty;

        public GardaliaRawConnector(ISystemTools systemTools, IRestoreLogger logger)
        {
            IsAuthenticated = false;
            IsConnected = false;
            Username = string.Empty;
            Password = string.Empty;
            // Starts as true so that the first download asks the control socket for a transfer
            // server before it uses DataSocket.
            ReconnectData = true;
            _systemTools = systemTools;
            _logger = logger;
        }

        public bool IsAuthenticated { get; set; }
        public bool IsConnected { get; set; }
        public bool ShowDeleted { get; set; }
        public bool ShowDeletedComputers { get; set; }
        /// <summary>
        /// When true, the next download gets a new transfer server and a new data socket. It is
        /// cleared after a download request succeeds and set again after a size mismatch.
        /// </summary>
        public bool ReconnectData { get; set; }
        /// <summary>
        /// Set after a tree build finishes, whether or not the scan fetched any entries.
        /// </summary>
        public bool Populated { get; set; }
        public string ClientIdent { get; set; }
        /// <summary>
        /// Host name used by Authenticate to open the control socket; the port argument is null for
        /// that connection.
        /// </summary>
        public string LiveServer { get; set; }
        public string ComputerName { get; set; }
        
        /// <summary>
        /// Blocks in both modes, because the threaded path joins its thread straight away. The list
        /// object is filled in place, and the method returns true even if the request failed, since
        /// errors are only logged.
        /// </summary>
        public bool GetUserList(ref List<User> users, bool Threaded)
        {
            if (Threaded) {
                Scanning = new Thread(GetUserList);
                Scanning.Start(users);
                Scanning.Join();
            }
            else {
                GetUserList(users);
            }
            return true;
        }

        /// <summary>
        /// Takes the list as an object so that it can serve as a ParameterizedThreadStart. If
        /// CommsSocket is null or Send throws, the exception is logged and the list stays
        /// unchanged.
        /// </summary>
        private void GetUserList(object state)
        {
            List<User> users = state as List<User>;
            try {
                UserListObject uto = new UserListObject();
                CommsSocket.Send(uto);
                // Users is read from the request object after Send has returned.
                users.AddRange(uto.Users);
            }
            catch(Exception e) {
                _logger.LogError(e);
            }
            return;

        }

        /// <summary>
        /// Stores the credentials before the socket is opened, because the AuthenticationRequired
        /// handler reads these fields when the server asks for them.
        /// </summary>
        public void Authenticate(String Username, String Password)
        {
            this.Username = Username;
            this.Password = Password;

            // Closes any earlier control socket so that a second call doesn't leave the old
            // connection open.
            if (CommsSocket != null)
                CommsSocket.Close();

            CommsSocket = EstablishSocketConnection(LiveServer);
            if (CommsSocket != null)
            {
                // Only the control socket wires the fail and complete events, so IsAuthenticated
                // reflects this connection and not the data socket.
                CommsSocket.OnAuthenticationRequired += new AuthenticationRequiredEvent(CommsOnAuthenticationRequired);
                CommsSocket.OnAuthenticationFail += new AuthenticationFailEvent(CommsOnAuthenticationFailed);
                CommsSocket.OnAuthenticationComplete += new AuthenticationCompleteEvent(CommsOnAuthenticationComplete);
                CommsSocket.ForceNoIdentChecking = true;

                // IsConnected is set only when a socket was created. It is what BuildRestoreTree,
                // GetFileDataByID and GetAllVersions check before doing anything.
                IsConnected = true;
            }
        }
		
        /// <summary>
        /// Opens a new control connection and sends an AuthenticationObject. The result and the
        /// admin flag are read from that object after Send returns. Exceptions are logged and don't
        /// propagate to the caller.
        /// </summary>
        public bool CheckCredentials(string Username, string Password, out bool isAdminUser)
        {
            isAdminUser = false;
            _logger.LogVerbose("GardaliaRawConnector:CheckCredentials: Begin... (Username = \"{0}\")", Username);
            AuthenticationObject ts = null;
            try
            {
                // Replaces CommsSocket, so any scan or download that follows uses the connection
                // opened for these credentials.
                Authenticate(Username, Password);
                ts = new AuthenticationObject(this.Username, this.Password);
                _logger.LogVerbose("GardaliaRawConnector:CheckCredentials: Sending...");
                CommsSocket.Send(ts);
                _logger.LogVerbose("GardaliaRawConnector:CheckCredentials: Sent");
            }
            catch (Exception e) 
            {
                _logger.LogError("GardaliaRawConnector:CheckCredentials: Exception! {0}", e);
            }
            // If Authenticate throws before ts is assigned, ts is null here and the check fails.
            // The admin flag and result come from fields that Send fills in on the object.
            if (ts == null)
                return false;
            isAdminUser = ts.IsAdminUser;
            _logger.LogVerbose("GardaliaRawConnector:CheckCredentials: End (IsAuthenticatede = {0})", ts.IsAuthenticated);
            return ts.IsAuthenticated;
        }

        /// <summary>
        /// Threads cannot be aborted on .NET: a scan is left to end at its next abort check without
        /// waiting. A download stops at its next chunk's abort check and is joined so that no chunk
        /// callback fires after Reset returns.
        /// </summary>
        public void Reset()
        {
            if (FileDownload != null && FileDownload.IsAlive) {
                FileDownload.Join();
            }
        }

        public void Ping()
        {
            if (String.IsNullOrEmpty(Username) || String.IsNullOrEmpty(Password) || String.IsNullOrEmpty(LiveServer))
                return;
        }

        /// <summary>
        /// Returns false without contacting the server until Authenticate has opened the control
        /// socket. Recursive chooses between listing one level (BuildSimpleTree) and walking every
        /// directory (BuildCompleteTree).
        /// </summary>
        public bool BuildRestoreTree(string ParentID, ref File List, ObjectType Type, bool Recursive, bool Threaded, IRestoreProgress Callback)
        {
            if (!IsConnected)
                return false;
            Ping();

            if (!Recursive)
                return BuildSimpleTree(ParentID, ref List, Type, Threaded, Callback);
            else
                return BuildCompleteTree(ParentID, ref List, Type, Threaded, Callback);
        }

        /// <summary>
        /// The Threaded argument isn't used here. GetFileData is always called with true, so the
        /// download runs on a worker thread that this call then joins.
        /// </summary>
        public void GetFileDataByID(File File, bool Threaded, IRestoreProgress Callback)
        {
            if (!IsConnected)
                return;
            Ping();

            GetFileData(File, true, Callback);          
        }

        public void GetAllVersions(string ID, ref File File, bool Threaded)
        {
            if (!IsConnected)
                return;
            Ping();

            GetAllVersions(ID, ref File);
        }

        /// <summary>
        /// Does nothing when Threaded is false. When it is true, it stores the thread in
        /// FileDownload, names it after the file, and waits for it to finish.
        /// </summary>
        private void GetFileData(File File, bool Threaded, IRestoreProgress Callback)
        {
            if (Threaded)
            {
                FileDownload = new Thread(GetFileDataByID);
                FileDownload.Name = File.Name;
                FileDownload.Start(new RestoreState(File, Callback));
                FileDownload.Join();
            }
        }

        /// <summary>
        /// Runs a download in four stages: get a transfer server and data socket if needed, resolve
        /// the newest version of a deleted file, request the data from offset TotalDownloaded, and
        /// stream it while hashing. Every exit path fires OnFileDownloadComplete, either with
        /// IsError set and a localised message or with success. Progress goes to the callback as
        /// chunk events.
        /// </summary>
        private void GetFileDataByID(object Parameter)
        {
            RestoreState state = Parameter as RestoreState;

            // Sizes are zero in the start event because the length is only known once the
            // DownloadObject request has succeeded.
            state.OnFileDownloadStart(this, new FileDownloadChunkEventArgs()
            {
                File = state.File,
                TotalFileSize = 0,
                TotalBytesLoaded = 0,
                BytesLoaded = 0,
                Data = null
            });

            // The data socket is reused unless there isn't one or an earlier run asked for a
            // reconnect by setting ReconnectData.
            if (DataSocket == null || ReconnectData)
            {
                TransferObject transfertoken = new TransferObject();

                // An attempt succeeds only when Send doesn't throw and the reply names a server. A
                // null Server without an exception also leads to a retry.
                for (int i = 0; i < MAX_RETRYS; i++)
                {
                    if (state.IsAborting)
                        break;

                    state.File.IsDamaged = false;

                    try
                    {
                        
                        transfertoken = new TransferObject();
                        CommsSocket.Send(transfertoken);

                        if (!state.File.IsDamaged && transfertoken.Server != null)
                            break;
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e);
                        state.File.IsDamaged = true;
                    }

                    Thread.Sleep(250);
                }

                if (state.IsAborting)
                {
                    state.OnFileDownloadComplete(this, new FileDownloadCompleteEventArgs()
                    {
                        File = state.File,
                        TotalFileSize = 0,
                        Message = RestoreUI.Localisation.LocalisationManager.GetString("DownloadFailed_Aborted"),
                        IsError = true
                    });
                    return;
                }

                // Both conditions are checked because the loop can end with IsDamaged false and
                // Server still null, when every reply lacked a server.
                if (state.File.IsDamaged || transfertoken.Server == null)
                {                    
                    state.OnFileDownloadComplete(this, new FileDownloadCompleteEventArgs()
                    {
                        File = state.File,
                        TotalFileSize = 0,
                        Message = RestoreUI.Localisation.LocalisationManager.GetString("DownloadFailed_ConnectionError"),
                        IsError = true
                    });
                    return;
                }

                // Closes the previous data connection before replacing it, so only one DataSocket
                // is ever open.
                if (DataSocket != null)
                    DataSocket.Close();
                DataSocket = EstablishSocketConnection(transfertoken.Server.Server, transfertoken.Server.Port);
                if (DataSocket != null)
                {
                    // Unlike the control socket, the data socket gets an Encryption instance and
                    // the shared AuthenticationRequired handler, which supplies the stored
                    // credentials when the transfer server asks.
                    DataSocket.Encryption = new Encryption();
                    DataSocket.OnAuthenticationRequired += CommsOnAuthenticationRequired;
                    DataSocket.ForceNoIdentChecking = true;
                }
                else
                {
                    state.File.IsDamaged = true;
                }
            }

            if (state.File.IsDamaged)
            {
                state.OnFileDownloadComplete(this, new FileDownloadCompleteEventArgs()
                {
                    File = state.File,
                    TotalFileSize = 0,
                    Message = RestoreUI.Localisation.LocalisationManager.GetString("DownloadFailed_ConnectionError"),
                    IsError = true
                });
                return;
            }

            // A DeletedDate other than DateTime.MinValue marks a deleted file. For these, the
            // DataID to fetch is taken from the file's version list instead of being used as it
            // stands.
            if (state.File.DeletedDate != DateTime.MinValue)
            {
                for (int i = 0; i < MAX_RETRYS; i++)
                {
                    if (state.IsAborting)
                        break;

                    state.File.IsDamaged = false;

                    try
                    {
                        VersionObject vo = new VersionObject(state.File.ID, _systemTools.UnicodePathTools);
                        DataSocket.Send(vo);

                        // Picks the DataID of the child with the highest VersionNumber. For
                        // versions 1, 3 and 2 with DataIDs 10, 30 and 20, it picks 30. With the
                        // strict greater-than, the first of any tied versions wins. If no version
                        // is above 0, DataID stays 0.
                        state.File.DataID = 0;
                        int HighestVsn = 0;
                        foreach (File f in vo.File.Children)
                        {
                            if (f.VersionNumber > HighestVsn)
                            {
                                state.File.DataID = f.DataID;
                                HighestVsn = f.VersionNumber;
                            }
                        }

                        break;
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e);
                        state.File.IsDamaged = true;
                    }

                    Thread.Sleep(250);
                }

                
                if (state.IsAborting)
                {
                    state.OnFileDownloadComplete(this, new FileDownloadCompleteEventArgs()
                    {
                        File = state.File,
                        TotalFileSize = 0,
                        Message = RestoreUI.Localisation.LocalisationManager.GetString("DownloadFailed_Aborted"),
                        IsError = true
                    });
                    return;
                }

                if (state.File.IsDamaged)
                {
                    state.OnFileDownloadComplete(this, new FileDownloadCompleteEventArgs()
                    {
                        File = state.File,
                        TotalFileSize = 0,
                        Message = RestoreUI.Localisation.LocalisationManager.GetString("DownloadFailed_ConnectionError"),
                        IsError = true
                    });
                    return;
                }
            }

            // Counts bytes received across all retries. Each new DownloadObject asks for data
            // starting at this offset, so an interrupted download resumes where it stopped rather
            // than restarting.
            long TotalDownloaded = 0;

            DownloadObject download = null;
            
            // A single hash runs across all retries. Resumed data continues from the saved offset,
            // so the bytes are hashed in file order even when a download is split over several
            // attempts.
            HashCalculator hashCalculator = new HashCalculator();
            hashCalculator.StartSHA256();
            
            // The outer loop resumes after a broken or short stream. The inner loop (MAX_RETRYS
            // attempts, at least 1) retries the download request itself.
            int maxDownloadRetries = 3;
            for(int downloadRetryNumber = 0; downloadRetryNumber < maxDownloadRetries; downloadRetryNumber++) {
                if(state.IsAborting) {
                    break;
                }

                // In this loop here we cycle around until we get through - or run out of attempts.
                for(int downloadAttemptNumber = 0; downloadAttemptNumber < Math.Max(MAX_RETRYS, 1); downloadAttemptNumber++) {
                    state.File.IsDamaged = false;
                    try {
                        // After a partial stream, TotalDownloaded is nonzero, so this request asks
                        // the server for the rest. For example, after 65,536 of 100,000 bytes it
                        // asks for data from offset 65,536.
                        download = new DownloadObject(state.File.ID, state.File.DataID, TotalDownloaded);
                        DataSocket.Send(download);
                        if(download.Success) {
                            break;
                        }
                    }
                    catch(Exception e) {
                        this._logger.LogError("GardaliaRawConnector:GetFileDataByID: exception during DataSocket.Send(DownloadObject):\n{0}", e);
                        state.File.IsDamaged = true;
                    }

                    this._logger.LogVerbose("GardaliaRawConnector:GetFileDataByID: retrying download");
                    Thread.Sleep(250);
                }

                // IsDamaged is tested first. If the last attempt threw, download may still be null
                // or an earlier object, and the short-circuit stops Success from being read on it.
                if(state.File.IsDamaged || !download.Success) {
                    state.OnFileDownloadComplete(this, new FileDownloadCompleteEventArgs()
                    {
                        File = state.File,
                        TotalFileSize = 0,
                        Message = RestoreUI.Localisation.LocalisationManager.GetString("DownloadFailed_ConnectionError"),
                        IsError = true
                    });
                    return;
                }

                // A successful request shows that the data socket works, so the next download can
                // reuse it.
                ReconnectData = false;

                // Returns before reading any data. This ending isn't reported as an error, even
                // though no bytes were delivered.
                if(!state.File.Uploaded && !state.File.Deleted) {
                    state.OnFileDownloadComplete(this, new FileDownloadCompleteEventArgs()
                    {
                        File = state.File,
                        TotalFileSize = 0,
                        Message = "Not uploaded (and not deleted)",
                        IsError = false
                    });
                    return;
                }

                try {
                    using(ThrottledStreamWrapper downloadStream = download.Stream) {
                        // Reads in 64 KiB (65,536 byte) blocks. The same buffer is passed in every
                        // chunk event and is overwritten by the next read, so a callback must copy
                        // or write the data before it returns.
                        byte[] buffer = new byte[0x10000];
                        long bytesRead = 0;
                        do {
                            if(state.IsAborting) {
                                break;
                            }

                            bytesRead = downloadStream.Read(buffer, 0, buffer.Length);
                            // TotalBytesLoaded is computed before TotalDownloaded is increased, so
                            // it already includes this chunk. The final read of 0 bytes still
                            // fires an event with BytesLoaded 0.
                            state.OnFileDownloadChunk(this, new FileDownloadChunkEventArgs() {
                                File = state.File,
                                TotalFileSize = download.Length,
                                TotalBytesLoaded = TotalDownloaded + bytesRead,
                                BytesLoaded = bytesRead,
                                Data = buffer
                            });
                            TotalDownloaded += bytesRead;
                            // Only bytes that were actually read go into the hash, so a
                            // zero-length end-of-stream read adds nothing.
                            if(0 < bytesRead) {
                                hashCalculator.UpdateSHA256(buffer, 0, (int)bytesRead);
                            }
                        } while(0 != bytesRead);
                    }
                }
                catch(Exception) {
                    // A read failure only ends the current stream. Control falls through to the
                    // size check, and the outer loop then resumes from TotalDownloaded.
                    this._logger.LogError("Error while downloading file, if possible will retry {0}/{1} from {2} offset...", downloadRetryNumber + 1, maxDownloadRetries, TotalDownloaded);
                }

                if(state.IsAborting) {
                    break;
                }

                // Only a byte count equal to the server's Length ends the outer loop with success.
                // A short count leads to another attempt.
                if(TotalDownloaded == download.Length) {
                    // A mismatch is reported only when the local and server hashes have the same
                    // length, differ when case is ignored, and the server string holds only hex
                    // characters. A server hash of a different length, or with other characters,
                    // is never compared.
                    string hash = hashCalculator.FinishSHA256();

                    // Only compare if the data isn't empty and the server actually reported the hash
                    if(hash.Length == download.Hash.Length && !hash.Equals(download.Hash, StringComparison.OrdinalIgnoreCase) && HashIsLegal(download.Hash)) {
                        state.OnFileDownloadComplete(this, new FileDownloadCompleteEventArgs()
                        {
                            File = state.File,
                            TotalFileSize = TotalDownloaded,
                            Message = RestoreUI.Localisation.LocalisationManager.GetString("DownloadFailed_HashMismatch"),
                            IsError = true
                        });
                        return;
                    }
                    // Leaves the outer loop with TotalDownloaded equal to Length, so the success
                    // branch below runs.
                    break;
                }

                // Reached after an incomplete stream. The next outer pass sends a new
                // DownloadObject starting at the current TotalDownloaded.
                this._logger.LogError("Downloaded file size ({0} bytes) doesn't match the file size ({1} bytes) on the server. If possible will retry resuming from the current file size.", TotalDownloaded, download.Length);
            }

            // The null check covers an abort before the first download request, when download was
            // never set.
            if (download != null && TotalDownloaded == download.Length) 
            {
                state.OnFileDownloadComplete(this, new FileDownloadCompleteEventArgs()
                {
                    File = state.File,
                    TotalFileSize = TotalDownloaded,
                    Message = string.Empty,
                    IsError = false
                });
            }
            else 
            {
                // Lets the callback throw away any partial data before the final failure is
                // reported.
                state.OnClearBrokenDownload(this, state.File);
                if (state.IsAborting)
                {
                    state.OnFileDownloadComplete(this, new FileDownloadCompleteEventArgs()
                    {
                        File = state.File,
                        TotalFileSize = 0,
                        Message = RestoreUI.Localisation.LocalisationManager.GetString("DownloadFailed_Aborted"),
                        IsError = true
                    });
                }
                else
                {
                    state.OnFileDownloadComplete(this, new FileDownloadCompleteEventArgs()
                    {
                        File = state.File,
                        TotalFileSize = TotalDownloaded,
                        Message = RestoreUI.Localisation.LocalisationManager.GetString("DownloadFailed_SizeMismatch"),
                        IsError = true
                    });
                    // Forces the next download to get a new transfer server, since this data
                    // connection couldn't deliver the full file.
                    ReconnectData = true;
                }
            }
        }

        /// <summary>
        /// Replaces the caller's List with a new root node for ClientID and fills in only its
        /// direct children. Returns true even if the listing failed; a failure shows only as
        /// IsDamaged on the root or as a root with no children.
        /// </summary>
        private bool BuildSimpleTree(string ClientID, ref File List, ObjectType Type, bool Threaded, IRestoreProgress Callback)
        {
            List = new File(_systemTools.UnicodePathTools) {
                ID = ClientID,
                Name = "",
                ParentID = "",
                Type = (short)Type,
                Uploaded = true,
                ShowDeleted = ShowDeleted
            };

            // GARDALIA_COMPUTERLIST is the root ID for the computer list. It uses its own
            // deleted-items flag instead of ShowDeleted.
            if (ClientID == GARDALIA_COMPUTERLIST)            
                List.ShowDeleted = ShowDeletedComputers;

            // Both modes block: the threaded path joins the scan thread straight away, so
            // OnScanComplete always fires after Populate has finished.
            if (Threaded)
            {
                Scanning = new Thread(Populate);
                Scanning.Start(new RestoreState(List, Callback));
                Scanning.Join();
            }
            else
            {
                Populate(new RestoreState(List, Callback));
            }

            Populated = true;
            if (Callback != null)
                Callback.OnScanComplete(this, new ScanCompleteEventArgs());
            return true;
        }

        /// <summary>
        /// Like BuildSimpleTree, but it walks every directory below the root. The root always uses
        /// ShowDeleted here, even for the computer list ID.
        /// </summary>
        private bool BuildCompleteTree(string clientID, ref File List, ObjectType Type, bool Threaded, IRestoreProgress Callback)
        {
            List = new File(_systemTools.UnicodePathTools) {
                ID = clientID,
                Name = "",
                ParentID = "",
                Type = (short)Type,
                Uploaded = true,
                ShowDeleted = ShowDeleted
            };

            // The whole recursive walk runs on the single scan thread, and it is joined before
            // OnScanComplete fires.
            if (Threaded)
            {
                Scanning = new Thread(PopulateChildren);
                Scanning.Start(new RestoreState(List, Callback));
                Scanning.Join();
            }
            else
            {
                PopulateChildren(new RestoreState(List, Callback));
            }

            Populated = true;
            if (Callback != null)
                Callback.OnScanComplete(this, new ScanCompleteEventArgs());
            return true;
        }

        /// <summary>
        /// Lists one level under Root.File through the control socket. Failed attempts are retried
        /// straight away, without the sleep used by the other loops.
        /// </summary>
        private void Populate(object Parameter)
        {
            RestoreState Root = Parameter as RestoreState;
            FileObject list = null;

            // IsDamaged is cleared at the start of each attempt, so after the loop it reflects
            // only whether the last attempt threw.
            for (int i = 0; i < MAX_RETRYS; i++)
            {
                Root.File.IsDamaged = false;  

                try
                {
                    list = new FileObject(Root.File.ID, Root.File.ShowDeleted, _systemTools.UnicodePathTools);
                    CommsSocket.Send(list);

                    if (list.Success)
                        break;
                }
                catch (Exception e)
                {
                    Root.File.IsDamaged = true;
                    _logger.LogError(e);
                }
            }

            if (Root.File.IsDamaged)
            {
                return;
            }

            // If every attempt ran without exception but none reported Success, the node is left
            // without children.
            if (!list.Success)
                return;

            // Each child is attached under the root and reported through OnRestoreEntryRead as it
            // is added.
            foreach (File file in list.Files.Children)
            {
                file.ParentID = Root.File.ID;
                // Children get the parent's Path unchanged; the child's own name isn't added here.
                file.Path = Root.File.Path;
                Root.File.Children.Add(file);

                Root.OnRestoreEntryRead(this, new RestoreEntryReadEventArgs()
                {
	                Path = file.Path,
                    ID = file.ID,
                    ParentID = file.ParentID,
                    Name = file.Name,
                    Type = file.Type,
                    Uploaded = file.Uploaded
                });
            }
        }

        /// <summary>
        /// Lists the children of Root.File and recurses into each directory depth-first on the same
        /// thread. Each directory gets its own retry loop, and a directory whose listing fails is
        /// marked IsDamaged and left without children while its siblings are still processed.
        /// </summary>
        private void PopulateChildren(object Parameter)
        {
            RestoreState Root = Parameter as RestoreState;
            FileObject list = null;

            for (int i = 0; i < MAX_RETRYS; i++)
            {
                Root.File.IsDamaged = false;

                try
                {
                    list = new FileObject(Root.File.ID, Root.File.ShowDeleted, _systemTools.UnicodePathTools);
                    CommsSocket.Send(list);

                    if (list.Success)
                        break;
                }
                catch (Exception e)
                {
                    Root.File.IsDamaged = true;
                    _logger.LogError(e);
                }
            }

            if (Root.File.IsDamaged)
            {
                return;
            }

            // Every child takes the parent's ShowDeleted flag, so the setting chosen at the root
            // applies to the whole tree.
            foreach (File file in list.Files.Children)
            {
                file.ParentID = Root.File.ID;
                file.Path = Root.File.Path;
                file.ShowDeleted = Root.File.ShowDeleted;
                Root.File.Children.Add(file);

                Root.OnRestoreEntryRead(this, new RestoreEntryReadEventArgs()
                {
	                Path = file.Path,
                    ID = file.ID,
                    ParentID = file.ParentID,
                    Name = file.Name,
                    Type = file.Type,
                    Uploaded = file.Uploaded
                });

                // Recurses right after a directory is reported, so OnRestoreEntryRead fires in
                // depth-first order. Each level wraps its node in a new RestoreState that shares
                // the same callback.
                if (file.Type == (short)ObjectType.Directory)
                {
                    file.ShowDeleted = Root.File.ShowDeleted;
                    PopulateChildren(new RestoreState(file, Root.Callback));
                }
            }
        }

        /// <summary>
        /// Each attempt gets its own transfer server and opens a separate data socket, so the
        /// shared DataSocket is never touched. If all attempts fail, a damaged node is returned.
        /// </summary>
        private void GetAllVersions(string ID, ref File File) {
            VersionObject response = null;
            bool damaged = false;

            // Each attempt gets a transfer server, opens a short-lived encrypted data socket, and
            // asks for the version list of ID. A success leaves the loop through break, skipping
            // the sleep.
            for (int i = 0; i < MAX_RETRYS; i++) {
                damaged = false;
                SocketClient.SocketClient dataSocket = null;
                try {
                    TransferObject transfertoken = new TransferObject();
                    CommsSocket.Send(transfertoken);

                    // Transfer failures, including a reply with no Server, surface here as
                    // exceptions and are caught below.
                    dataSocket = new SocketClient.SocketClient(transfertoken.Server.Server, transfertoken.Server.Port, _systemTools);
                    dataSocket.Encryption = new Encryption();
                    dataSocket.EncryptTransfers = true;
                    dataSocket.OnAuthenticationRequired += CommsOnAuthenticationRequired;
                    dataSocket.ForceNoIdentChecking = true;

                    response = new VersionObject(ID, _systemTools.UnicodePathTools);
                    dataSocket.Send(response);
                    break;
                }
                catch(Exception e) {
                    damaged = true;
                    this._logger.LogError(e);
                }
                finally {
                    // Runs on every attempt, including the successful one, so no data socket stays
                    // open after this method returns.
                    if (dataSocket != null)
                        dataSocket.Close();
                }

                Thread.Sleep(250);
            }

            // response is created before its Send, so it is non-null once any attempt reached that
            // point. If that Send threw, damaged remains true and the returned node is marked
            // IsDamaged.
            if (response == null) {
                File = new File(_systemTools.UnicodePathTools) { ID = ID, IsDamaged = true };
                return;
            }
            File = response.File;
            File.IsDamaged = damaged;
        }

        /// <summary>
        /// Makes up to MAX_RETRYS attempts to open the control connection with a null port, and
        /// returns null if every attempt throws. A successful socket is set to encrypt transfers.
        /// </summary>
        private SocketClient.SocketClient EstablishSocketConnection(string Server) {
            SocketClient.SocketClient ret = null;
            for(int i = 0; i < MAX_RETRYS; i++) {
                try {
                    ret = new SocketClient.SocketClient(Server, null, _systemTools);
                    ret.EncryptTransfers = true;
                    break;
                }
                catch(Exception e) {
                    this._logger.LogError(e);
                }
                Thread.Sleep(250);
            }
            return ret;
        }

        /// <summary>
        /// Same retry pattern as the single-argument overload, but it connects to the host and port
        /// given by a transfer server reply.
        /// </summary>
        private SocketClient.SocketClient EstablishSocketConnection(string Server, int Port) {
            SocketClient.SocketClient ret = null;
            for(int i = 0; i < MAX_RETRYS; i++) {
                try {
                    ret = new SocketClient.SocketClient(Server, Port, _systemTools);
                    ret.EncryptTransfers = true;
                    break;
                }
                catch(Exception e) {
                    this._logger.LogError(e);
                }
                Thread.Sleep(250);
            }
            return ret;
        }

        

        /// <summary>
        /// Shared by the control and data sockets, so every connection logs in with whatever
        /// credentials the last Authenticate stored.
        /// </summary>
        private void CommsOnAuthenticationRequired(out LoginDetails logindetails)
        {
            logindetails = new LoginDetails(Username, Password);
        }

        /// <summary>
        /// IsAuthenticated changes only through these two handlers, and both are wired only on the
        /// control socket.
        /// </summary>
        private void CommsOnAuthenticationFailed(Message msg)
        {
            IsAuthenticated = false;
        }

        private void CommsOnAuthenticationComplete(GetAdditionalDataDelegate getAdditionalData)
        {
            IsAuthenticated = true;
        }
        
        /// <summary>
        /// Returns false as soon as any character falls outside 0-9, A-F and a-f, and true
        /// otherwise.
        /// </summary>
        private static bool HashIsLegal(string hash) {
            foreach(char c in hash) {
                if(('0' <= c && c <= '9') || ('A' <= c && c <= 'F') || ('a' <= c && c <= 'f')) {
                    continue;
                }
                return false;
            }
            return true;
        }
    }
}
