/*
 * Runs the full integrity check for non-backup data, pairing the server's file list with an
 * integrity handler taken from the session's metadata handler with argument false. Message starts
 * as GetServerTime; its reply resets the session's sync times and switches to GetPreSyncList,
 * whose reply feeds every FileId to the handler and runs the check. Handler callbacks come back
 * through TransmitUpdate, to queue sync objects, and GetFileDetails, to query the server. Two wait
 * objects are kept: Event is signalled after each processed reply other than ServerTime, while
 * Complete and WaitForFinish share the other.
 */
using System;
using System.Collections.Generic;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Exceptions;

namespace Gardalia.Synchronisation
{
    using Gardalia.Synchronisation.DownSync;
    using Gardalia.Synchronisation.LiveSync;

    public class IntegrityCheck : SyncObject, ICompletable
    {
        private const string LOGNAME = "IntegrityCheck";

        public event UpdateStatusDelegate OnUpdateStatus;
        public event UpdateProgressDelegate OnUpdateProgress;

        public event Action ShowError;

        /// <summary>
        /// Exposed through Event; set in TransmissionComplete's finally block on every reply except
        /// ServerTime.
        /// </summary>
        private IWaitObject _event;

        private Message _message;

        /// <summary>
        /// Signalled by Complete and waited on by WaitForFinish; separate from _event.
        /// </summary>
        private IWaitObject _waitEvent;

        /// <summary>
        /// volatile so that a write from Abort is seen by the PopulateServerList loop even when the
        /// two run on different threads.
        /// </summary>
        private volatile bool _aborted;

        private IIntegrityCheckHandler _integrityHandler;

        /// <summary>
        /// _success means a reply was accepted; _checksuccess is set only after
        /// PerformIntegrityCheck returns without throwing.
        /// </summary>
        private bool _success = false;
        private bool _checksuccess = false;
        private bool _timedout = false;

        public IntegrityCheck(IUserSession session)
            : base(session)
        {
            this._waitEvent = session.Factory.GetWaitObject(false);
            this._event = session.Factory.GetWaitObject(false);
            // The first request of the sequence; TransmissionComplete replaces it after the
            // ServerTime reply.
            this._message = new Message(MessageCode.GetServerTime, new IntWrapper(4));
            this._integrityHandler = session.MetadataHandler.GetIntegrityHandler(false);
            this._integrityHandler.OnUpdateProgress += this.UpdateProgress;
            this._integrityHandler.OnLogEvent += this.LogEvent4;
            this._integrityHandler.OnGetFileDetails += this.GetFileDetails;
            this._integrityHandler.OnTransmitUpdate += this.TransmitUpdate;
            this._integrityHandler.OnGetResourceString += this.GetResourceString;
        }

        public override bool CanRequeue
        {
            get
            {
                return false;
            }
        }

        public IWaitObject Event
        {
            get
            {
                return this._event;
            }
        }

        public List<IntegrityFix> Fixes
        {
            get
            {
                return this._integrityHandler.Fixes;
            }
        }

        public List<string> LostFiles
        {
            get
            {
                return this._integrityHandler.LostFiles;
            }
        }

        /// <summary>
        /// True only after the pre-sync list was processed and PerformIntegrityCheck returned;
        /// Success can be true without it.
        /// </summary>
        public bool IntegrityCheckSuccess
        {
            get
            {
                return this._checksuccess;
            }
        }

        public override Message Message
        {
            get
            {
                return this._message;
            }
        }

        public override string DisplayName
        {
            get
            {
                return this.GetResourceString("IntegrityCheck_DisplayName");
            }
        }

        public override SyncDirection Direction
        {
            get
            {
                return SyncDirection.Down;
            }
        }

        /// <summary>
        /// Exceptions are logged rather than thrown. The method returns true for every code,
        /// including unrecognised ones that fall out of the switch.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            try
            {
                base.TransmissionComplete(msg);
                switch (msg.Code)
                {
                    case MessageCode.ServerTime:
                        TimeStamp ts = new TimeStamp(msg.Data[0]);
                        // The same server index becomes both IntegritySyncTime and SyncStart, and
                        // the stored last-sync and pre-sync times are deleted.
                        this._usersession.Config.IntegritySyncTime = ts.Index;
                        this._usersession.Config.SyncStart = ts.Index;
                        this._usersession.Config.DeleteLastSyncTime();
                        this._usersession.Config.DeletePreSyncTime();
                        this._success = true;
                        // Message now returns GetPreSyncList, the second and last request of the
                        // sequence.
                        this._message = new Message(MessageCode.GetPreSyncList, new TimeStamp(new byte[0], true));
                        return true;

                    case MessageCode.PreSyncList:
                        // Set before the list is processed, so Success is true even if
                        // PopulateServerList throws.
                        this._success = true;
                        return this.PopulateServerList(msg);
                }
            }
            catch (Exception e)
            {
                this.LogEvent("Unknown error performing IntegrityCheck\r\n{0}", e.ToString());
            }
            finally
            {
                // ServerTime is excluded because another request follows it; every other reply,
                // including one whose handling threw, wakes anyone waiting on Event.
                if (msg.Code != MessageCode.ServerTime)
                {
                    this._event.Set();
                }
            }

            return true;
        }

        /// <summary>
        /// Covers only the local half of the check; the server half runs when the PreSyncList reply
        /// arrives. Unlike the backup check it leaves _success unchanged. Errors are logged and
        /// ShowError is raised.
        /// </summary>
        public void StartIntegrityCheck()
        {
            try
            {
                this.UpdateStatus(this.GetResourceString("IntegrityCheck_LocalData"));
                this._integrityHandler.StartIntegrityCheck();
                this.UpdateStatus(this.GetResourceString("IntegrityCheck_ServerDetails"));
            }
            catch (Exception e)
            {
                this._usersession.LogEvent(this, e.ToString());
                if (this.ShowError != null)
                {
                    this.ShowError();
                }
            }
        }

        /// <summary>
        /// Feeds each FileId to the handler in reply order, stopping early if Abort was called. The
        /// check still runs on the ids added so far, and then _checksuccess is set.
        /// </summary>
        private bool PopulateServerList(Message msg)
        {
            foreach (byte[] data in msg.Data)
            {
                if (this._aborted)
                {
                    break;
                }

                FileId fileId = new FileId(data);
                this._integrityHandler.AddFileId(fileId);
            }

            this.UpdateStatus(this.GetResourceString("IntegrityCheck_DisplayName"));
            this._integrityHandler.PerformIntegrityCheck();

            this._checksuccess = true;

            return true;
        }

        private void UpdateProgress(int percent)
        {
            if (this.OnUpdateProgress != null)
            {
                this.OnUpdateProgress(percent);
            }
        }

        private void UpdateStatus(string status)
        {
            if (this.OnUpdateStatus != null)
            {
                this.OnUpdateStatus(status);
            }
        }

        private string GetResourceString(string resourcekey)
        {
            string returnString;
            if (this._usersession != null)
            {
                returnString = this._usersession.GetResourceString(resourcekey);
            }
            else
            {
                returnString = string.Empty;
            }
                
            return returnString;
        }

        /// <summary>
        /// Same mapping as the backup check, but every FileId is built with second argument false.
        /// Deletes never produce a ForceDeleteObject here; forceUpdate only reaches the DownSync
        /// update classes.
        /// </summary>
        private void TransmitUpdate(string fileid, string path, ChangeType updateType, FileType fileType, bool downSync, bool forceUpdate)
        {
            switch (updateType)
            {
                case ChangeType.Create:
                    if (downSync && fileType == FileType.File)
                    {
                        this.Transmit(new SyncItem(new DownSyncFileCreateObject(this._usersession, new FileId(fileid, false))));
                    }
                    else if (downSync)
                    {
                        this.Transmit(new SyncItem(new DownSyncFolderCreateObject(this._usersession, new FileId(fileid, false))));
                    }
                    else if (fileType == FileType.File)
                    {
                        this.Transmit(new SyncItem(new FileCreateObject(this._usersession, fileid)));
                    }
                    else
                    {
                        this.Transmit(new SyncItem(new FolderCreateObject(this._usersession, fileid)));
                    }
                    break;
                case ChangeType.Delete:
                    if (downSync && fileType == FileType.File)
                    {
                        this.Transmit(new SyncItem(new DownSyncFileDeleteObject(this._usersession, new FileId(fileid, false))));
                    }
                    else if (downSync)
                    {
                        this.Transmit(new SyncItem(new DownSyncFolderDeleteObject(this._usersession, new FileId(fileid, false))));
                    }
                    else if (fileType == FileType.File)
                    {
                        this.Transmit(new SyncItem(new FileDeleteObject(this._usersession, fileid)));
                    }
                    else
                    {
                        this.Transmit(new SyncItem(new FolderDeleteObject(this._usersession, fileid)));
                    }
                    break;
                case ChangeType.Update:
                    if (downSync && fileType == FileType.File)
                    {
                        this.Transmit(new SyncItem(new DownSyncFileUpdateObject(this._usersession, new FileId(fileid, false), forceUpdate)));
                    }
                    else if (downSync)
                    {
                        this.Transmit(new SyncItem(new DownSyncFolderUpdateObject(this._usersession, new FileId(fileid, false), forceUpdate)));
                    }
                    else if (fileType == FileType.File)
                    {
                        this.Transmit(new SyncItem(new UpdateFileObject(this._usersession, fileid)));
                    }
                    else
                    {
                        this.Transmit(new SyncItem(new UpdateFolderObject(this._usersession, fileid)));
                    }
                    break;
                case ChangeType.Duplicate:
                    // Duplicates ignore downSync and fileType and pass path along.
                    this.Transmit(new SyncItem(new FileDuplicateObject(this._usersession, fileid, path)));
                    break;
                default:
                    throw new Exception(string.Format("ChangeType of {0} is not implemented", updateType));
            }
        }

        /// <summary>
        /// A null reply throws IntegrityCheckFailedException; FileNotFound or empty data returns
        /// null; otherwise the first entry is parsed as a File.
        /// </summary>
        private File GetFileDetails(string id)
        {
            Message request = this.GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(id, false)));
            if (request == null)
            {
                throw new IntegrityCheckFailedException();
            }

            return request.Code == MessageCode.FileNotFound || request.Data.Length == 0 ? null : new File(request.Data[0]);
        }

        public void Complete()
        {
            this._waitEvent.Set();
        }

        public bool Success
        {
            get
            {
                return this._success;
            }
        }

        /// <summary>
        /// With timeout true, waits at most TIMEOUT and sets TimedOut if Complete did not arrive in
        /// time; otherwise blocks until Complete.
        /// </summary>
        public void WaitForFinish(bool timeout)
        {
            if (timeout)
            {
                this._timedout = !this._waitEvent.WaitOne(TIMEOUT, false);
            }
            else
            {
                this._waitEvent.WaitOne();
            }
        }

        public bool TimedOut
        {
            get
            {
                bool returnBool;
                returnBool = this._timedout;
                return returnBool;
            }
        }

        /// <summary>
        /// Rearms the completion wait object and clears only _success; _event, _checksuccess and
        /// the request in _message keep their state.
        /// </summary>
        public void Reset()
        {
            this._waitEvent.Reset();
            this._success = false;
        }

        /// <summary>
        /// Sets the local flag first so the list loop stops, then aborts the handler.
        /// </summary>
        public void Abort()
        {
            this._aborted = true;
            this._integrityHandler.Abort();
        }

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }
    }
}
