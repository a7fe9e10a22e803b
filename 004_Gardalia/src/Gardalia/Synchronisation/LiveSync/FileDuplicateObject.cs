/*
 * Asks the server to create a duplicate of an existing file. The source file's id is read from the
 * first Duplicate change in the duplicate's log. The Message getter finds the local record, by id
 * or else by path, and sends DuplicateFile. On FileDetailsUpdated that Duplicate change is
 * removed. On FileNotFound or DataNotFound, GetAdditionalData queries the server about the source
 * file. The result decides whether to delete the duplicate locally, queue creation of the source
 * or the duplicate, or requeue. _filedata and _oldfileid are set by the getter and read by those
 * handlers.
 */
using System;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Notification;

namespace Gardalia.Synchronisation.LiveSync
{
	/// <summary>
	/// handles creations of duplicates in datacentre, after creation has been downsynced
	/// </summary>
	public class FileDuplicateObject : SyncObject
	{
		private const String LOGNAME = "FileDuplicateObject";

        /// <summary>
        /// Loaded by the Message getter. The response handlers use its Id and FileName.
        /// </summary>
        private GardaliaFileData _filedata;
        private Message _message;
        private String _id;
        private String _path;
        /// <summary>
        /// Source file id, taken from the Duplicate change's OldName when the request is built.
        /// </summary>
        private String _oldfileid;
        private String _displayname;

        /// <summary>
        /// constructor.
        /// shouldnt ever call this when creation has not happened yet
        /// </summary>
        /// <param name="session"></param>
        /// <param name="id">id of duplicate</param>
        /// <param name="path"></param>
		public FileDuplicateObject(IUserSession session, String id, String path) : base (session, id)
		{
            _id = id;
            _path = path;

            _usersession.LogEvent(this, "Queuing FileDuplicateObject for " + id);

            // Resolved once at construction, so DisplayName does not depend on loaded data.
            _displayname = this.GetResourceString("FileDuplicateObject_DisplayName");
		}

        /// <summary>
        /// what direction is the sync object meant to synchronise in (up/down)
        /// </summary>
        public override SyncDirection Direction
        {
            get
            {
                return SyncDirection.Up;
            }
        }

        /// <summary>
        /// gets the string for the display name
        /// </summary>
        public override string DisplayName
        {
            get
            {
                return _displayname;
            }
        }

		/// <summary>
        /// loads appropriate data and creates the message if appropriate
		/// </summary>
        public override Message Message
        {
            get
            {
                if (_message == null)
                {
                    if (_id == null)
                    {
                        LogEvent("_id was null!");
                        return null;
                    }

                    _filedata = _usersession.MetadataHandler.LoadFileData(_id);

                    // Path lookup is the fallback when no record is found under _id.
                    if ((_filedata == null) && (_path != null))
                        _filedata = _usersession.MetadataHandler.GetFileDataByPath(_path);

                    if ((_filedata == null) || (_filedata.Deleted))
                        return null;

                    // Only the first Duplicate change is used, and no request is built without
                    // one.
                    var change = _filedata.FindFirstChangeType(ChangeType.Duplicate);
                    if (change == null)
                        return null;

                    // An entry with no source id is removed and saved, then the item is requeued,
                    // so a later pass can use the next Duplicate change if there is one.
                    if (String.IsNullOrEmpty(change.OldName))
                    {
                        LogEvent("DuplicateChange details were null");

                        _filedata.RemoveFirstChangeType(ChangeType.Duplicate);
                        _usersession.MetadataHandler.SaveFileData(_filedata);

                        ReQueue();
                        return null;
                    }

                    _oldfileid = change.OldName; 

                    // Carries the duplicate's id, parent and name together with the source id.
                    _message = new Message(MessageCode.DuplicateFile, new DuplicateFile(_filedata.Id, _filedata.ParentId, _filedata.FileName, _oldfileid));
                }

                // Null means there is nothing to send this round.
                return _message; // can be null
            }
        }

        /// <summary>
        /// process datacentre error responses
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);

            switch (msg.Code)
            {
                case MessageCode.FileNotFound:
                    return FileNotFound();

                case MessageCode.FileDetailsUpdated:
                    return FileDetailsUpdated(msg);

                case MessageCode.DataNotFound:
                    return DataNotFound();

                // Any other code drops the cached request and requeues, so the request is rebuilt
                // from current metadata.
                default:
                    _message = null;
                    LogEvent("Unhandled response {0}", msg.Code);

                    ReQueue();
                    return true;
            }
        }

        /// <summary>
        /// process an error response
        /// </summary>
        /// <param name="reason"></param>
        public override void TransmissionFail(FailureReason reason, String message)
        {
            // Clears the cache so a retry re-reads the Duplicate change.
            _message = null;

            base.TransmissionFail(reason, message);
        }

        private bool DataNotFound()
        {
            // Queries the server directly about the source file, using the id saved when the
            // request was built.
            Message datamsg = GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(_oldfileid, IsBackup)));

            if ((datamsg != null) && (datamsg.Code == MessageCode.FileDetails))
            {
                File file = new File(datamsg.Data[0]);

                // If the source is deleted on the server, the duplicate is deleted. If it is live,
                // handling ends without a requeue.
                if (file.DeletedDate != DateTime.MinValue)
                {
                    DeleteFile();
                    return true;
                }
                else
                {
                    // must be different in this case. the original hasnt been uploaded more than likely
                    LogEvent("File has not been uploaded yet, returning true");
                    return true; 
                }
            }

            LogEvent("Unknown error retrieving file details for old fileid - {0}", _oldfileid);
            // For a null or unexpected reply, the item is requeued with _message kept, so the same
            // DuplicateFile request is sent again.
            ReQueue();
            return true;
        }

        /// <summary>
        /// gets file details for self and original. always deletes duplicate regardless
        /// </summary>
        /// <returns></returns>
        private bool FileNotFound()
        {
            // A reply that is null or an Error goes to the last branch, which resets the send
            // count, requeues and clears the request.
            Message datamsg = GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(_oldfileid, IsBackup)));

            if ((datamsg != null) && (datamsg.Code != MessageCode.Error))
            {
                if (datamsg.Code == MessageCode.FileNotFound)
                {
                    // perhaps the file hadnt been created yet when the dupe was being created!

                    var original = _usersession.MetadataHandler.LoadFileData(_oldfileid);

                    // If the source has no live local record either, it can never be created, so
                    // the duplicate is deleted unless it is already gone.
                    if ((original == null) || (original.Deleted))
                    {
                        LogEvent("Unable to duplicate file as original file was not created");

                        var dupetest = _usersession.MetadataHandler.LoadFileData(_filedata.Id);
                        if ((dupetest == null) || (dupetest.Deleted))
                        {
                            LogEvent("File already deleted");
                            return true;
                        }

                        DeleteFile();
                        return true;
                    }
                    else
                    {
                        LogEvent("Original file not created yet");
                        // The source still exists locally, so its creation is queued first, and
                        // this item is requeued with a fresh request.
                        Transmit(new SyncItem(new FileCreateObject(_usersession, _oldfileid)));
                        ReQueue();

                        _message = null;
                        return true;
                    }
                }
                else
                {
                    // The server knows the source, so the duplicate is what is missing. Its
                    // creation is queued unless it was deleted, and the item is requeued with the
                    // cached request kept.
                    var item = _usersession.MetadataHandler.LoadFileData(_filedata.Id);
                    if ((item == null) || (item.Deleted))
                    {
                        LogEvent("Duplicate has been deleted, ignoring");
                        return true;
                    }

                    LogEvent("Duplicate not created yet");
                    Transmit(new SyncItem(new FileCreateObject(_usersession, item.Id)));
                    ReQueue();
                }
            }
            else
            {
                LogEvent("Unknown response, response was " + (datamsg == null ? "null" : datamsg.Code.ToString()));

                ResetSendCount();
                ReQueue();
                _message = null;
                return true;
            }

            return true;
        }

        /// <summary>
        /// do all post dupe processes
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private bool FileDetailsUpdated(Message msg)
        {
            File file = new File(msg.Data[0]);

            // The Duplicate change is cleared only when a live local record exists under the id
            // the server returned.
            GardaliaFileData duplicateFileData = _usersession.MetadataHandler.LoadFileData(file.Id); // should really always be null ... _filedata is the old file!
            if ((duplicateFileData != null) && (!duplicateFileData.Deleted))
                RemoveFirstChangeType(file, ChangeType.Duplicate);

            return true;
        }

        /// <summary>
        /// delete duplicate if orginal gone
        /// </summary>
        private void DeleteFile()
        {
            // Reloaded by the duplicate's id so that a deletion made meanwhile is seen.
            GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(_filedata.Id); // load from new id

            if ((fileData == null) || (fileData.Deleted))
                return;
            
            // Warns the user by name before the delete is recorded.
            _notificationManager.ShowNotification(String.Format(GetResourceString("FileDuplicateObject_FileDeleted"), _filedata.FileName), ToolTipIcon.Warning);  

            LogEvent("Original file {0} has been deleted, deleting duplicate {1}", _oldfileid, _id);

            try
            {
                // Records a Delete change through the metadata handler instead of removing the
                // record directly. A failure is only logged, not rethrown.
                _usersession.MetadataHandler.LogChange(fileData, ChangeType.Delete);
            }
            catch (Exception ex)
            {
                LogEvent(ex.ToString());
            }
        }

		/// <summary>
		/// returns name of class, used in logging base call
		/// </summary>
		public override string LogName
		{
			get { return LOGNAME; }
		}
	}
}
