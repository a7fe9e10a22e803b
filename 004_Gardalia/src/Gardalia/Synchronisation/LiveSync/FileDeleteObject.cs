using System;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Synchronisation.DownSync;

namespace Gardalia.Synchronisation.LiveSync
{
	/// <summary>
	/// object used to delete a file in datacentre
	/// </summary>
	public class FileDeleteObject : SyncObject
	{
		private const String LOGNAME = "FileDeleteObject";
		private String _fileid;
        private Message _message;
        private File _file;

        /// <summary>
        /// constructor, nudge off or unqueued sync
        /// </summary>
        /// <param name="session"></param>
        /// <param name="fileid"></param>
        public FileDeleteObject(IUserSession session, String fileid) : base(session, fileid)
		{
			_fileid = fileid;
		}
		 
        /// <summary>
        /// process response
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
		public override bool TransmissionComplete(Message msg)
		{
            base.TransmissionComplete(msg);

			switch (msg.Code)
			{
                case MessageCode.FileDeleted:
                    FileDeleted();
                    break;

                case MessageCode.FileChanged:
                    return FileChanged(msg);

                default:
                    _message = null;
                    LogEvent(msg);

                    ReQueue();
                    break;
            }

            return true;
		}

        private bool FileChanged(Message msg)
        {
            LogEvent("FileChanged() - {0}", _fileid);
            File file = msg.Data.Length > 0 ? new File(msg.Data[0]) : null;

            // Matching row versions seem to mean the reply describes this same version. Lowering
            // the local row version makes the downsync treat the server copy as newer and apply
            // it.
            if ((file != null) && GardaliaFileData.RowVersionsMatch(file.RowVersion, _file.RowVersion))
            {
                LogEvent("Rowversions match, must be a duplicate, lowering client rowversion");

                GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(_file.Id);
                // Each byte above zero is decreased on its own, with no borrow, so zero bytes stay
                // at zero. For example, {0,2,0,1} becomes {0,1,0,0}.
                for (int c = fileData.RowVersion.Length - 1; c >= 0; c--)
                    if (fileData.RowVersion[c] > 0)
                        fileData.RowVersion[c]--;

                _usersession.MetadataHandler.SaveFileData(fileData);
            }

            SyncObject sme = new DownSyncFileUpdateObject(_usersession, new FileId(_fileid, IsBackup));
            // With no data, or if Morph fails, the downsync is queued as a separate item.
            if ((file == null) || (!Morph(sme, new Message(MessageCode.FileDetails, file))))
                Transmit(new SyncItem(sme));

            return true;
        }

        /// <summary>
        /// delete metadata and clean cached events
        /// </summary>
        private void FileDeleted()
        {
            LogEvent("FileDeleted() id {0}. Name {1}", _file.Id, _file.Name);

            // Handles are released and any transfer is aborted before the metadata is deleted, so
            // nothing still refers to the removed entry.
            _usersession.FileSystem.ReleaseUnusedFiles();
            _usersession.SynchronisationHandler.AbortTransfer(_fileid, null, false);
            _usersession.MetadataHandler.DeleteFileMetaData(_fileid, true);
        }

        /// <summary>
        /// command to transmit over websocket.
        /// sets the _file field for you
        /// </summary>
        /// <returns></returns>
        public override Message Message
        {
            get
            {
                if (_message == null)
                {
                    GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(_fileid);

                    if (fileData == null)
                        return null;

                    _file = BuildFileItem(fileData);

                    // Only items marked deleted locally are sent. An item with no DeletedDate is
                    // skipped.
                    if ((_file == null) || (_file.DeletedDate == DateTime.MinValue))
                        return null;

                    // An item that was never synced and is still pending creation does not exist
                    // on the server, so it is removed locally without a request.
                    if (!fileData.IsSynced && fileData.ChangeLogContains(ChangeType.Create))
                    {
                        FileDeleted();
                        _file = null;

                        return null;
                    }

                    _message = new Message(MessageCode.DeleteFile, _file);
                }

                return _message;
            }
        }

        /// <summary>
        /// gets the string with file name for display uses
        /// </summary>
        public override string DisplayName
        {
            get
            {
                return _file == null ? null : String.Format(GetResourceString("Sync_DeletingFile"), _file.Name);
            }
        }

        /// <summary>
        /// is this an up or downsync?
        /// </summary>
        public override SyncDirection Direction
        {
            get
            {
                // Deletes in backup mode are reported as Backup, and all other deletes as Up.
                return IsBackup ? SyncDirection.Backup : SyncDirection.Up;
            }
        }

        /// <summary>
        /// process error
        /// </summary>
        /// <param name="reason"></param>
        public override void TransmissionFail(FailureReason reason, String message)
        {
            _message = null;

            base.TransmissionFail(reason, message);
        }

		/// <summary>
		/// gets the name of the class - used in logging base call
		/// </summary>
		public override string LogName
		{
			get { return LOGNAME; }
		}

	}
}
