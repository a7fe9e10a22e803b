/*
 * Verifies backed-up data against the server and queues repairs. The constructor takes an
 * integrity handler from the session's metadata handler and points its callbacks at this object.
 * The handler then fetches file details and child items through GetAdditionalData, queues sync
 * items through TransmitUpdate, and reports status and progress through this object's events.
 * StartIntegrityCheck runs the local check and builds the VerifyDataIds request that Message
 * returns; Message is null until that build succeeds. The server's reply reaches
 * TransmissionComplete, which queues re-uploads, while Complete and WaitForFinish share one wait
 * object to signal the end.
 */
namespace Gardalia.Synchronisation
{
    using System;
    using System.Collections.Generic;
    using Gardalia.Exceptions;
    using Gardalia.Interfaces;
    using Gardalia.Objects;
    using Gardalia.Synchronisation.DataTransfer;
    using Gardalia.Synchronisation.DownSync;
    using Gardalia.Synchronisation.LiveSync;

    public class BackupIntegrityCheck : SyncObject, ICompletable
    {
        private const string LOGNAME = "BackupIntegrityCheck";

        /// <summary>
        /// Signalled by Complete and waited on by WaitForFinish; Reset rearms it.
        /// </summary>
        private IWaitObject _waitEvent;

        /// <summary>
        /// Set by StartIntegrityCheck and by each handled reply; Success also requires the handler
        /// not to have been aborted.
        /// </summary>
        private bool _success = false;

        /// <summary>
        /// The VerifyDataIds request built by StartIntegrityCheck and returned by Message.
        /// </summary>
        private Message _message;

        /// <summary>
        /// Obtained with argument true; its events call back into this object, and both Aborted and
        /// Abort delegate to it.
        /// </summary>
        private IIntegrityCheckHandler _integrityHandler;

        /// <summary>
        /// True only when a timed WaitForFinish ran out before Complete was called.
        /// </summary>
        private bool _timedout = false;

        public event UpdateStatusDelegate OnUpdateStatus;

        public event UpdateProgressDelegate OnUpdateProgress;

        public event Action<bool> OnSetUnknownProgress;

        public event Action ShowError;

        public BackupIntegrityCheck(IUserSession session)
            : base(session)
        {
            this._waitEvent = session.Factory.GetWaitObject(false);
            this._integrityHandler = session.MetadataHandler.GetIntegrityHandler(true);
            // Each handler event is routed to a method of this object, so server lookups, queued
            // sync items, status text and progress raised inside the handler all pass through
            // here.
            this._integrityHandler.OnUpdateProgress += this.UpdateProgress;
            this._integrityHandler.OnLogEvent += this.LogEvent4;
            this._integrityHandler.OnGetFileDetails += this.GetFileDetails;
            this._integrityHandler.OnTransmitUpdate += this.TransmitUpdate;
            this._integrityHandler.OnUpdateStatus += this.UpdateStatus;
            this._integrityHandler.OnGetChildItems += this._integrityHandler_OnGetChildItems;
            this._integrityHandler.OnSetUnknownProgress += this.SetUnknownProgress;
            this._integrityHandler.OnGetResourceString += this.GetResourceString;
        }

        /// <summary>
        /// Iterator that fetches a folder's children from the server. Because it uses yield, the
        /// GetChildItems request and the response-code check run on the first MoveNext, not when
        /// the handler raises the event, so the exception surfaces during enumeration.
        /// </summary>
        private IEnumerable<FileId> _integrityHandler_OnGetChildItems(string fileid)
        {
            Message msg = new Message(MessageCode.GetChildItems, new FileId(fileid, true));
            Message rspns = this.GetAdditionalData(msg);

            if (rspns == null || rspns.Code != MessageCode.ChildItems)
            {
                throw new Exception("unexpected response code");
            }

            // Progress is reported when the caller asks for the next item; with 4 ids it goes 25,
            // 50, 75, 100, the last only once the caller enumerates to the end. An empty reply
            // yields nothing and reports no progress.
            int i = 0;
            foreach (byte[] b in rspns.Data)
            {
                FileId id = new FileId(b);
                yield return id;
                // The double cast keeps the division fractional: 1 of 3 gives 0.333 × 100,
                // truncated to 33.
                this.UpdateProgress((int)(((double)++i / rspns.Data.Length) * 100));
            }
        }

        /// <summary>
        /// Runs the local check, then prepares the request the sync pipeline takes from Message.
        /// Any exception is logged and ShowError raised instead of thrown; _success is then false
        /// and Message may still be null.
        /// </summary>
        public void StartIntegrityCheck()
        {
            try
            {
                this.UpdateStatus(this.GetResourceString("IntegrityCheck_LocalData"));
                this._integrityHandler.StartIntegrityCheck();
                List<long> list = this._integrityHandler.GetUploadedDataIds();
                if (list != null && list.Count > 0)
                {
                    // Copies the ids in list order into LongWrapper entries; index is captured by
                    // the lambda and advances once per element.
                    LongWrapper[] ids = new LongWrapper[list.Count];
                    int index = 0;
                    list.ForEach(l => ids[index++] = new LongWrapper(l));
                    this._message = new Message(MessageCode.VerifyDataIds, ids);
                }
                else
                {
                    // With no uploaded ids the request is still built, carrying no data, so
                    // Message is non-null even when nothing has been uploaded.
                    this._message = new Message(MessageCode.VerifyDataIds);
                }
                this._success = true;
                this.UpdateStatus(this.GetResourceString("IntegrityCheck_ServerDetails"));
            }
            catch (Exception e)
            {
                this._success = false;
                this._usersession.LogEvent(this, e.ToString());
                if (this.ShowError != null)
                {
                    this.ShowError();
                }
            }
        }

        /// <summary>
        /// Turns a change reported by the handler into a sync object and queues it with Transmit.
        /// For backup data every FileId is built with second argument true. downSync selects the
        /// DownSync classes; otherwise fileType selects the file or folder class.
        /// </summary>
        private void TransmitUpdate(string fileid, string path, ChangeType updateType, FileType fileType, bool downSync, bool forceUpdate)
        {
            switch (updateType)
            {
                case ChangeType.Create:
                    if (downSync && fileType == FileType.File)
                    {
                        this.Transmit(new SyncItem(new DownSyncFileCreateObject(this._usersession, new FileId(fileid, true))));
                    }
                    else if (downSync)
                    {
                        this.Transmit(new SyncItem(new DownSyncFolderCreateObject(this._usersession, new FileId(fileid, true))));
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
                    // forceUpdate is checked first for deletes, so a forced delete becomes a
                    // ForceDeleteObject regardless of downSync or fileType.
                    if (forceUpdate)
                    {
                        this.Transmit(new SyncItem(new ForceDeleteObject(this._usersession, fileid)));
                    }
                    else if (downSync && fileType == FileType.File)
                    {
                        this.Transmit(new SyncItem(new DownSyncFileDeleteObject(this._usersession, new FileId(fileid, true))));
                    }
                    else if (downSync)
                    {
                        this.Transmit(new SyncItem(new DownSyncFolderDeleteObject(this._usersession, new FileId(fileid, true))));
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
                        this.Transmit(new SyncItem(new DownSyncFileUpdateObject(this._usersession, new FileId(fileid, true), forceUpdate)));
                    }
                    else if (downSync)
                    {
                        this.Transmit(new SyncItem(new DownSyncFolderUpdateObject(this._usersession, new FileId(fileid, true), forceUpdate)));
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
                    // Duplicates ignore downSync and fileType and are the only case that passes
                    // path.
                    this.Transmit(new SyncItem(new FileDuplicateObject(this._usersession, fileid, path)));
                    break;
                default:
                    // The exception propagates back to the handler that raised OnTransmitUpdate.
                    throw new Exception(string.Format("ChangeType of {0} is not implemented", updateType));
            }
        }

        /// <summary>
        /// Looks up one file on the server for the handler. A null reply throws
        /// IntegrityCheckFailedException; FileNotFound or an empty data array returns null;
        /// otherwise the first data entry is parsed as a File.
        /// </summary>
        private File GetFileDetails(string id)
        {
            Message request = this.GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(id, true)));
            if (request == null)
            {
                throw new IntegrityCheckFailedException();
            }

            return request.Code == MessageCode.FileNotFound || request.Data.Length == 0 ? null : new File(request.Data[0]);
        }

        private void SetUnknownProgress(bool enable)
        {
            if (this.OnSetUnknownProgress != null)
            {
                this.OnSetUnknownProgress(enable);
            }
        }

        private void UpdateStatus(string status)
        {
            if (this.OnUpdateStatus != null)
            {
                this.OnUpdateStatus(status);
            }
        }

        private void UpdateProgress(int percent)
        {
            if (this.OnUpdateProgress != null)
            {
                this.OnUpdateProgress(percent);
            }
        }

        /// <summary>
        /// Returns an empty string when there is no session rather than throwing, so status text
        /// and DisplayName become empty.
        /// </summary>
        private string GetResourceString(string resourceKey)
        {
            string returnString;
            if (this._usersession != null)
            {
                returnString = this._usersession.GetResourceString(resourceKey);
            }
            else
            {
                returnString = string.Empty;
            }

            return returnString;
        }

        /// <summary>
        /// The check is never put back on the queue.
        /// </summary>
        public override bool CanRequeue
        {
            get
            {
                return false;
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
        /// Handles the server's replies to the request in Message. Codes other than SubItems,
        /// VerifyDataIds and InvalidRequest throw.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            switch (msg.Code)
            {
                case MessageCode.SubItems:
                    // SubItems replies are accepted and counted as success without reading their
                    // data.
                    bool value = this.SubItems(msg);
                    this._success = true;
                    return value;

                case MessageCode.VerifyDataIds:
                    this._success = true;

                    // Each data entry is one LongWrapper id returned by the server; they are
                    // collected in reply order.
                    List<long> ids = new List<long>();
                    foreach (byte[] data in msg.Data)
                    {
                        LongWrapper wrapper = new LongWrapper(data);
                        ids.Add(wrapper.Value);
                    }

                    // SetInvalidDataIds receives all returned ids and hands back pairs of local
                    // file data and data id; each pair is queued as a ReuploadDataObject.
                    List<KeyValuePair<GardaliaFileData, long>> doubleDataIds = this._integrityHandler.SetInvalidDataIds(ids);
                    foreach (KeyValuePair<GardaliaFileData, long> doubleDataId in doubleDataIds)
                    {
                        this.QueueTransfer(new ReuploadDataObject(this._usersession, doubleDataId.Key, doubleDataId.Value));
                    }

                    return true;

                case MessageCode.InvalidRequest:
                    // Ignore unrecognised ID's. They could already have been deleted.
                    this._success = true;
                    return true;

                default:
                    throw new Exception("Unexpected response code");
            }
        }

        /// <summary>
        /// Ignores the message and always returns true.
        /// </summary>
        private bool SubItems(Message msg)
        {
            return true;
        }

        public bool Aborted
        {
            get
            {
                return this._integrityHandler.Aborted;
            }
        }

        public void Complete()
        {
            this._waitEvent.Set();
        }

        /// <summary>
        /// An abort overrides any success, because both the reply flag and the handler's Aborted
        /// state are checked.
        /// </summary>
        public bool Success
        {
            get
            {
                return this._success && !this.Aborted;
            }
        }

        /// <summary>
        /// With timeout true, waits at most TIMEOUT and records in TimedOut whether Complete came
        /// too late; with false, blocks until Complete and leaves TimedOut unchanged.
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
                return this._timedout;
            }
        }

        /// <summary>
        /// Rearms the wait object and clears both flags so the object can be waited on again;
        /// _message is kept.
        /// </summary>
        public void Reset()
        {
            this._waitEvent.Reset();
            this._success = false;
            this._timedout = false;
        }

        /// <summary>
        /// Aborting is delegated to the handler, whose Aborted flag then makes Success false.
        /// </summary>
        public void Abort()
        {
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
