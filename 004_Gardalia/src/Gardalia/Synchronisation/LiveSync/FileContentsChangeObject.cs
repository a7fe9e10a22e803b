/*
 * Decides how a changed file's contents reach the server, doing the work inside the Message
 * getter, which returns null on every path. The record is loaded by id, or by path if that fails,
 * and is acted on only if it is live and has a Contents change or the Uploading flag. A synced
 * record whose hash is present and whose two GetFileSize results agree is either queued for upload
 * or, for a non-backup with P2P enabled, given a SetHashObject info item. Any other synced record
 * goes to the hashing queue. An unsynced record gets a FileCreateObject transmitted and this
 * object requeues itself; _sent ends work after one finished pass.
 */
using Gardalia.DataLayer;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Synchronisation.DataTransfer;
using System.Data.SQLite;


namespace Gardalia.Synchronisation.LiveSync
{
    public class FileContentsChangeObject : SyncObject
    {
        const string LOGNAME = "FileContentsChangeObject";

        string _fileid;
        string _path;
        /// <summary>
        /// Left false on the skip, requeue and exception paths, so only a completed pass stops
        /// later reads from repeating the checks.
        /// </summary>
        bool _sent = false;

        public FileContentsChangeObject(IUserSession session, string fileid, string path)
            : base(session, fileid)
        {
            _fileid = fileid;
            _path = path;
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Up; }
        }

        public override string DisplayName
        {
            get { return null; }
        }

        public override Message Message
        {
            get
            {
                try
                {
                    if(_sent)
                        return null;

                    DetailsRetrieved();

                    LogEvent("Reached top of stack");
                    LogEvent("Loading filedata by id");
                    GardaliaFileData liveData = _usersession.MetadataHandler.LoadFileData(_fileid);
                    if(liveData == null && _path != null)
                    {
                        LogEvent("Loading filedata by id was null, loading by path");
                        liveData = _usersession.MetadataHandler.GetFileDataByPath(_path);
                    }

                    if (liveData != null && !liveData.Deleted)
                    {
                        // Either condition is enough to continue, e.g. a record flagged Uploading
                        // with no Contents entry is still processed.
                        if (!liveData.ChangeLogContains(ChangeType.Contents) && !liveData.Uploading)
                        {
                            LogEvent("Item does not contain a contents change, skipping");
                            return null;
                        }

                        if(liveData.IsSynced)
                        {
                            // The stored hash is reused only if it exists and GetFileSize gives
                            // the same value with true and with false; otherwise the item falls to
                            // the hashing branch.
                            if(liveData.Hash != null
                                && _usersession.MetadataHandler.GetFileSize(liveData, true) == _usersession.MetadataHandler.GetFileSize(liveData, false))
                            {
                                if(liveData.Backup || !_usersession.Config.EnableP2P) // backups don't qualify for bypassing the queue as they need to be encrypted
                                {
                                    // For backups, ShouldTransfer decides whether anything is
                                    // queued; non-backups always pass, and a refused backup is
                                    // still marked sent.
                                    if(!liveData.Backup || _usersession.MetadataHandler.ShouldTransfer(liveData))
                                    {
                                        if(liveData.ChangeLogContains(ChangeType.Upload)) // previous upload was interrupted, transfer must resume
                                            _synchronisationHandler.QueueUploadSyncItem(new DirectUploadObject(_usersession, liveData), liveData.Backup);
                                        else
                                            _synchronisationHandler.QueueUploadSyncItem(new FileUploadObject(_usersession, liveData), liveData.Backup);
                                    }
                                }
                                else
                                    _synchronisationHandler.QueueInfoItem(new SetHashObject(_usersession, liveData), false, liveData.Backup);
                            }
                            else if(!liveData.Backup || _usersession.MetadataHandler.ShouldTransfer(liveData)) // no point hashing item
                            {
                                // Backups refused by ShouldTransfer are neither hashed nor
                                // uploaded here but still reach _sent = true.
                                LogEvent("Queuing item for hash ParentID: {0}, Name: {1}", liveData.ParentId, liveData.FileName);
                                _synchronisationHandler.QueueForHash(liveData);
                            }
                        }
                        else // file not synced yet so add a createobject to move the event up the stack
                        {
                            LogEvent("Item not synced yet, requeuing");
                            // The create is transmitted for the record's Id before this object
                            // requeues itself unsent, so its checks run again on the next read.
                            Transmit(new SyncItem(new FileCreateObject(_usersession, liveData.Id)));
                            _sent = false;
                            ReQueue();
                            return null;
                        }
                    }
                    else
                        LogEvent("Could not find {0} ({1}. filedate was {2})", _path, _fileid, liveData == null ? "null" : "deleted");

                    // Reached on the queued, refused and not-found paths alike, after which
                    // Message returns null at once.
                    _sent = true;
                }
                catch(System.Exception e)
                {
                    // The exception is rethrown after logging, so _sent is unchanged and the
                    // caller sees the failure.
                    LogEvent("Error in FileContentsChangeObject - {0}",e);
                    throw;
                }

                return null;
            }
        }

        public override string LogName
        {
            get { return LOGNAME; }
        }
    }
}
