/*
 * Runs one down-sync exchange with the server as a chain of requests, where each reply handler
 * sets the next request in _message. It first asks for the server time, then asks for changes
 * since the stored timestamp. Created, deleted and changed file replies are turned into create,
 * delete or update objects, split into file and folder batches and queued on the synchronisation
 * handler. The item count over all replies decides whether the sync interval shrinks or resets,
 * and whether the server time becomes the new sync start. Completion is signalled through a wait
 * object that WaitForFinish blocks on.
 */
using System;
using System.Collections;
using Gardalia.Exceptions;
using Gardalia.Objects;
using Gardalia.Synchronisation.SyncLogging;
using Gardalia.Interfaces;

namespace Gardalia.Synchronisation.DownSync {
    public class DownSync : SyncObject, ICompletable {

        #region Fields
        private const string LOGNAME = "DownSync";
        /// <summary>
        /// Becomes true once the server time reply is handled; WaitForFinish uses it to keep
        /// waiting past a timeout.
        /// </summary>
        private bool _sent = false;
        /// <summary>
        /// Timestamp bytes that changes are requested from; an empty array is logged as 0.
        /// </summary>
        private byte[] _since;
        private Message _message = null;
        /// <summary>
        /// Server time index from the ServerTime reply; it is stored as the new sync start only
        /// when items were received.
        /// </summary>
        private byte[] _servertime;
        /// <summary>
        /// Running count of ids over every created, deleted and changed reply of this exchange.
        /// </summary>
        private int _totalitems;
        private bool _timedout = false;
        /// <summary>
        /// Set by the public Abort and checked only in ServerTime, which then ends the exchange.
        /// </summary>
        private bool _abort = false;
        /// <summary>
        /// Set only through the explicit ICompletable.Abort and read by the batch loops; volatile
        /// so a write from another thread is seen inside those loops.
        /// </summary>
        private volatile bool _aborted = false;
        private readonly string _displayname;
        private IWaitObject _waitEvent = null;
        #endregion

        #region Constructors
        public DownSync(IUserSession session, byte[] since)
            : base(session, string.Empty, true) {
            _waitEvent = session.Factory.GetWaitObject(false);
            _since = since;
            _totalitems = 0;
            // BitConverter.ToString renders the bytes as dash-separated hex pairs, so { 0x01, 0xAB
            // } is logged as 01-AB.
            _usersession.LogEvent(this,
                                  "Created downsync object with time " +
                                  ((since.Length == 0)
                                       ? "0"
                                       : BitConverter.ToString(since, 0)));
            // The first request is for the server time, and its reply is handled by ServerTime.
            _message = new Message(MessageCode.GetServerTime, new ITransmittable[] { new IntWrapper(1) });
            _displayname = GetResourceString("DownSync_DisplayName");
        }
        #endregion

        #region SyncObject Implementations

        public override Message Message {
            get { return _message; }
        }

        public override SyncDirection Direction {
            get { return SyncDirection.Sync; }
        }

        /// <summary>
        /// Dispatches each reply by its code. A false return keeps the exchange open with the new
        /// _message set by the handler, and true ends it. Unknown codes end the exchange.
        /// </summary>
        public override bool TransmissionComplete(Message msg) {
            switch (msg.Code) {
                case MessageCode.ServerTime:
                    return ServerTime(msg);
                case MessageCode.CreatedFiles:
                    return CreatedFiles(msg);
                case MessageCode.DeletedFiles:
                    return DeletedFiles(msg);
                case MessageCode.ChangedFiles:
                    return ChangedFiles(msg);
                case MessageCode.TryAgainLater:
                    return TryAgainLater(msg);
                case MessageCode.Error:
                    return Error();
                default:
                    return true;
            }
        }

        public override string DisplayName {
            get { return _displayname; }
        }

        #endregion

        #region Request Handlers
        /// <summary>
        /// Builds create objects from each id buffer and queues the folders before the files. It
        /// then asks for deleted files since _since. After an abort the remaining ids are skipped,
        /// but any objects already built are still queued.
        /// </summary>
        private bool CreatedFiles(Message msg) {
            DetailsRetrieved();

            _totalitems += msg.Data.Length;

            FileId[] ids = new FileId[msg.Data.Length];
            int i = 0;
            foreach (byte[] buf in msg.Data) {
                ids[i++] = new FileId(buf);
            }

            if (ids.Length > 0) {
                LogEvent("Receieved {0} created files", ids.Length);
            }

            ArrayList files = new ArrayList();
            ArrayList folders = new ArrayList();

            foreach (FileId fileid in ids) {
                if (_aborted)
                    break;

                fileid.Name = string.Empty;
                fileid.ParentId = string.Empty;

                if (fileid.Type == FileType.File) {
                    DownSyncFileCreateObject dsco = new DownSyncFileCreateObject(_usersession, fileid);
                    SyncObject item = new SyncItem(dsco);
                    dsco.IsBackup = IsBackup;
                    files.Add(item);
                }
                else {
                    DownSyncFolderCreateObject dsfco = new DownSyncFolderCreateObject(_usersession, fileid);
                    SyncObject item = new SyncItem(dsfco);
                    dsfco.IsBackup = IsBackup;
                    folders.Add(item);
                }
            }

            _synchronisationHandler.QueueSyncItemBatch((SyncObject[])folders.ToArray(typeof(SyncObject)), IsBackup);
            _synchronisationHandler.QueueSyncItemBatch((SyncObject[])files.ToArray(typeof(SyncObject)), IsBackup);
            // Only _since is sent here; the server time is not sent again.
            _message = new Message(MessageCode.GetDeletedFiles,
                                   new ITransmittable[] { new TimeStamp(_since, true) }
            );
            return false;
        }

        /// <summary>
        /// Last step of the exchange. It queues update objects (files before folders), then uses
        /// the total from all three replies to tune the interval. Example: 3 created, 0 deleted and
        /// 2 changed gives 5, so the interval resets and the server time becomes SyncStart. A total
        /// of 0 shrinks the interval instead and keeps the old start.
        /// </summary>
        private bool ChangedFiles(Message msg) {
            DetailsRetrieved();

            _totalitems += msg.Data.Length;

            FileId[] ids = new FileId[msg.Data.Length];
            int i = 0;
            foreach (byte[] buf in msg.Data) {
                ids[i++] = new FileId(buf);
            }

            if (ids.Length > 0) {
                LogEvent("Received {0} changed files", ids.Length);
            }

            ArrayList files = new ArrayList();
            ArrayList folders = new ArrayList();

            foreach (FileId fileId in ids) {
                if (_aborted)
                    break;

                fileId.Name = string.Empty;
                fileId.ParentId = string.Empty;

                if (fileId.Type == FileType.File) {
                    DownSyncFileUpdateObject dsuo = new DownSyncFileUpdateObject(_usersession, fileId);
                    SyncObject item = new SyncItem(dsuo);
                    dsuo.IsBackup = IsBackup;
                    files.Add(item);
                }
                else {
                    DownSyncFolderUpdateObject dsfuo = new DownSyncFolderUpdateObject(_usersession, fileId);
                    SyncObject item = new SyncItem(dsfuo);
                    dsfuo.IsBackup = IsBackup;
                    folders.Add(item);
                }
            }

            _synchronisationHandler.QueueSyncItemBatch((SyncObject[])files.ToArray(typeof(SyncObject)), IsBackup);
            _synchronisationHandler.QueueSyncItemBatch((SyncObject[])folders.ToArray(typeof(SyncObject)), IsBackup);

            if (_totalitems == 0) {
                _synchronisationHandler.DecreaseSyncInterval();
            }
            else {
                _synchronisationHandler.ResetSyncInterval();
                _synchronisationHandler.ShouldCommitSyncTime = true;
                _usersession.Config.SyncStart = _servertime;
            }
            // Tells the handler whether this exchange found anything.
            _usersession.SynchronisationHandler.ItemsToDownSync = _totalitems > 0;
            return true;
        }

        /// <summary>
        /// Queues delete objects, files then folders, and moves on to a changed-files request that
        /// carries only _since.
        /// </summary>
        private bool DeletedFiles(Message msg) {
            DetailsRetrieved();

            _totalitems += msg.Data.Length;

            FileId[] ids = new FileId[msg.Data.Length];
            int i = 0;
            foreach (byte[] buf in msg.Data) {
                ids[i++] = new FileId(buf);
            }

            if (ids.Length > 0) {
                LogEvent("Received {0} deleted files", ids.Length);
            }

            ArrayList files = new ArrayList();
            ArrayList folders = new ArrayList();

            foreach (FileId fileId in ids) {
                if (_aborted)
                    break;

                fileId.Name = string.Empty;
                fileId.ParentId = string.Empty;

                if (fileId.Type == FileType.File) {
                    var fileObject = new DownSyncFileDeleteObject(_usersession, fileId) {
                        IsBackup = IsBackup
                    };
                    files.Add(new SyncItem(fileObject));
                }
                else {
                    var folderObject = new DownSyncFolderDeleteObject(_usersession, fileId) { IsBackup = IsBackup };
                    folders.Add(new SyncItem(folderObject));
                }
            }

            _synchronisationHandler.QueueSyncItemBatch((SyncObject[])files.ToArray(typeof(SyncObject)), IsBackup);
            _synchronisationHandler.QueueSyncItemBatch((SyncObject[])folders.ToArray(typeof(SyncObject)), IsBackup);

            _message = new Message(MessageCode.GetChangedFiles,
                                   new ITransmittable[] { new TimeStamp(_since, true) }
            );
            return false;
        }

        /// <summary>
        /// Handles the first reply. Its first data item is the server time; an optional second item
        /// holds an embedded message that is passed to the session.
        /// </summary>
        private bool ServerTime(Message msg) {
            DetailsRetrieved();

            // After the public Abort, the exchange ends here before any change request is made.
            if (_abort)
                return true;

            if (msg.Data.Length > 1) {
                Message backupMethods = new Message(msg.Data[1]);
                _usersession.HandleUpdateMessage(backupMethods);
            }

            // Setting _sent here lets WaitForFinish keep waiting once the change requests are
            // under way.
            _sent = true;
            _servertime = new TimeStamp(msg.Data[0]).Index;

            // This request carries both ends of the window: from _since up to the server time just
            // received.
            _message = new Message(MessageCode.GetChangedFiles,
                                   new ITransmittable[] {
                            new TimeStamp(_since, true), 
                            new TimeStamp(_servertime, true)});
            return false;
        }

        /// <summary>
        /// A retry delay in the first data item replaces the default, while missing or empty data
        /// keeps 30000. The value becomes the next sync interval, and the exchange ends.
        /// </summary>
        private bool TryAgainLater(Message msg) {
            long retrysync = 30000; // 30 seconds

            if (msg.Data.Length > 0) {
                if (msg.Data[0].Length > 0) {
                    LongWrapper lw = new LongWrapper(msg.Data[0]);
                    retrysync = lw.Value;
                }
            }

            _synchronisationHandler.SetSyncInterval(retrysync);
            return true;
        }

        /// <summary>
        /// Never returns; the bool type lets the dispatcher return its result. An Error reply
        /// reaches the caller of TransmissionComplete as a DownSyncFailedException.
        /// </summary>
        private static bool Error() {
            throw new DownSyncFailedException();
        }
        #endregion

        #region ICompletable Implementation
        /// <summary>
        /// This public Abort and the explicit interface Abort set different flags. This one stops
        /// the exchange at the server-time reply, and the other stops the batch loops.
        /// </summary>
        public void Abort() {
            _abort = true;
        }

        void ICompletable.Abort() {
            _aborted = true;
        }

        /// <summary>
        /// Releases any thread blocked in WaitForFinish.
        /// </summary>
        public void Complete() {
            _waitEvent.Set();
        }

        /// <summary>
        /// With a timeout, it waits up to TIMEOUT and records whether the wait ran out. If it ran
        /// out after the server-time reply was handled, the flag is cleared and the wait goes on
        /// without limit. So TimedOut stays true only when a bounded wait ended before the exchange
        /// got past its first request.
        /// </summary>
        public void WaitForFinish(bool timeout) {
            if (timeout) {
                _timedout = !(_waitEvent.WaitOne(TIMEOUT, false));
            }
            else {
                _waitEvent.WaitOne();
            }

            if (_timedout && _sent) {
                _timedout = false;
                _waitEvent.WaitOne();
            }
        }

        public bool TimedOut {
            get { return _timedout; }
        }
        #endregion

        public override string LogName {
            get { return LOGNAME; }
        }
    }
}
