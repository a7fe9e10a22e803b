/*
 * Routes a pending upload for one file record without sending any message of its own: the Message
 * getter returns null on every path and does its work as a side effect. It loads the record by id,
 * or by path if that fails. A synced record that still has its hash goes straight to the upload
 * queue as a DirectUploadObject. A synced record without a hash is sent for hashing once its file
 * is found on disk. An unsynced record gets a FileCreateObject transmitted and this object
 * requeues itself; _sent stops repeat work after a finished pass.
 */
using System;
using Gardalia.DataLayer;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Synchronisation.DataTransfer;
using Gardalia.Synchronisation.LiveSync;

namespace Gardalia.Synchronisation
{
    public class DirectUploadChangeObject : SyncObject
    {
        const string LOGNAME = "DirectUploadChangeObjeect";

        string _fileid;
        string _path;
        /// <summary>
        /// Set only when a pass reaches the end; the skip, requeue and exception paths leave it
        /// false, so a later read of Message runs all the checks again.
        /// </summary>
        bool _sent = false;

        public DirectUploadChangeObject(IUserSession session, string fileid, string path)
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
                    // The id lookup comes first; the path is used only as a fallback and only when
                    // it is non-null, otherwise a missing record falls through to the not-found
                    // log.
                    GardaliaFileData liveData = _usersession.MetadataHandler.LoadFileData(_fileid);
                    if(liveData == null && _path != null)
                    {
                        LogEvent("Loading filedata by id was null, loading by path");
                        liveData = _usersession.MetadataHandler.GetFileDataByPath(_path);
                    }

                    if (liveData != null && !liveData.Deleted)
                    {
                        // Only records whose change log holds an Upload entry are handled; others
                        // return without setting _sent.
                        if (!liveData.ChangeLogContains(ChangeType.Upload))
                        {
                            LogEvent("Item does not contain a contents change, skipping");
                            return null;
                        }

                        if(liveData.IsSynced)
                        {
                            // send it straight into the upload queue bypassing the hashing queue as the hash is retained
                            if(liveData.Hash != null)
                                QueueUpload(new DirectUploadObject(_usersession, liveData));
                            else
                            { // need to re-hash but retaining old change log incase it got interrupted
                                // The file checked on disk is found through the OldName of the
                                // first Upload change, not through the record's current file name.
                                Change originalChangeLog = liveData.FindFirstChangeType(ChangeType.Upload);
                                IFileInfo info = _usersession.SystemTools.UnicodePathTools.GetFileInfo(originalChangeLog.OldName);
                                if(!info.Exists)
                                {
                                    // While the file is missing the object requeues itself until
                                    // SendCount exceeds 10; at 11 it logs and gives up, and _sent
                                    // stays false.
                                    if(SendCount > 10)
                                    {
                                        LogEvent("Physical file {0} not found 10 times, exiting", info.FullName);
                                        return null;
                                    }

                                    LogEvent("Physical file {0} not found, requeuing", info.FullName);
                                    ReQueue();
                                    return null;
                                }

                                LogEvent("Queuing item for hash ParentID: {0}, Name: {1}", liveData.ParentId, liveData.FileName);
                                _synchronisationHandler.QueueForHash(liveData);
                            }
                        }
                        else // file not synced yet so add a createobject to move the event up the stack
                        {
                            LogEvent("Item not synced yet, requeuing");
                            // The FileCreateObject is transmitted for the record's own Id, then
                            // this object requeues itself unsent so the same checks run on its
                            // next read.
                            Transmit(new SyncItem(new FileCreateObject(_usersession, liveData.Id)));
                            _sent = false;
                            ReQueue();
                            return null;
                        }
                    }
                    else
                        LogEvent("Could not find {0} ({1}. filedate was {2})", _path, _fileid, liveData == null ? "null" : "deleted");

                    // Also reached when the record is missing or deleted, so that case is logged
                    // once and then ignored.
                    _sent = true;
                }
                catch(Exception e)
                {
                    // The exception is rethrown after logging, leaving _sent unchanged for the
                    // caller to handle.
                    LogEvent("Error in DirectUploadChangeObjeect - {0}",e);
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
