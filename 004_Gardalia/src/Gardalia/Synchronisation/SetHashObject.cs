/*
 * Sends a file's hash and upload details to the server and, based on the reply, queues the upload
 * of its contents. Message builds the request lazily from a freshly loaded copy of the file data.
 * It returns null when the file is gone, has no hash, is a duplicate, has no contents change, or
 * should not be transferred, and also when a backup file is missing or has changed. A HashSet
 * reply stores the returned data id and row version before queuing the upload, and a DataChanged
 * reply queues it directly. Any other reply clears the cached message and requeues this object, so
 * the request is rebuilt.
 */
using System.Collections.Generic;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Synchronisation.DataTransfer;
using Gardalia.Synchronisation.LiveSync;

namespace Gardalia.Synchronisation {
    public class SetHashObject : SyncObject {
        #region Fields
        private Message _message;
        /// <summary>
        /// Holds the copy from construction until HashSet or DataChanged reloads it. Path reads
        /// from it; the Message getter does not.
        /// </summary>
        private GardaliaFileData _filedata;
        private long _size;
        private const string LOGNAME = "SetHashObject";
        private string _fileid;
        private readonly string _displayname;
        private UploadDetails _uploaddetails = null;
        #endregion

        #region Constructors

        /// <summary>
        /// The base id and the display name, formatted with the file name, are fixed here.
        /// </summary>
        public SetHashObject(IUserSession session, GardaliaFileData filedata) : base(session, filedata.Id) {
            _filedata = filedata;
            _fileid = filedata.Id;
            _displayname = string.Format(GetResourceString("SetHashObject_DisplayName"), filedata.FileName);
        }

        #endregion

        public string Path {
            get { return (_filedata == null) ? "" : _filedata.FileName; }
        }

        public override SyncDirection Direction {
            get { return SyncDirection.Information; }
        }

        public override string DisplayName {
            get { return _displayname; }
        }

        public override Message Message {
            get {
                // Built once and cached; later reads reuse it until the default reply branch sets
                // it back to null.
                if (_message == null) {
                    // reload the filedata again, just in case something changed
                    GardaliaFileData filedata = _usersession.MetadataHandler.LoadFileData(_fileid);

                    // verify message needs to be sent
                    if (filedata == null ||
                        filedata.Deleted ||
                        string.IsNullOrEmpty(filedata.Hash) ||
                        filedata.Duplicate ||
                        (!(filedata.ChangeLogContains(ChangeType.Contents) ||
                           filedata.ChangeLogContains(ChangeType.Upload)) ||
                         !_usersession.MetadataHandler.ShouldTransfer(filedata))) {
                        // Logs the first failing condition in the same order as the test above;
                        // the final else covers ShouldTransfer returning false.
                        if (filedata == null) {
                            LogEvent("Returning null because filedata was null");
                        }
                        else if (filedata.Deleted) {
                            LogEvent("Filedata was deleted");
                        }
                        else if (string.IsNullOrEmpty(filedata.Hash)) {
                            LogEvent("Filedata has no hash");
                        }
                        else if (filedata.Duplicate) {
                            LogEvent("Filedata is marked as a duplicate");
                        }
                        else if (!(filedata.ChangeLogContains(ChangeType.Contents) ||
                                   filedata.ChangeLogContains(ChangeType.Upload))) {
                            LogEvent("Filedata did not have a contents change");
                        }
                        else {
                            LogEvent("Transfer not required");
                        }

                        return null;
                    }

                    // Backup items also need the backup file to exist and to match its recorded
                    // details.
                    if (filedata.Backup) {
                        // A missing backup file drops the request without logging.
                        if (!_usersession.MetadataHandler.CheckBackupFileExists(filedata)) {
                            return null;
                        }

                        if (!_usersession.MetadataHandler.CheckBackupFileDetails(filedata)) {
                            LogEvent("Backup item has changed. requeuing hash for ID {0}", filedata.Id);
                            // The hash is cleared and saved, and a contents change object is
                            // transmitted instead; no SetHash request goes out on this pass.
                            filedata.Hash = null;
                            _usersession.MetadataHandler.SaveFileData(filedata);
                            SyncObject so = new FileContentsChangeObject(_usersession, filedata.Id,
                                                                         filedata.Path);
                            Transmit(new SyncItem(so));
                            return null;
                        }
                    }

                    // The size comes from the metadata handler, not from the loaded data.
                    _size = _usersession.MetadataHandler.GetFileSize(filedata);
                    // The size is passed twice, as both the total and the current length.
                    // FullChecksum is read from the freshly loaded copy, like the hash.
                    _uploaddetails = new UploadDetails(filedata.DataId, _size, _size,
                                                       filedata.Hash, filedata.Id,
                                                       (decimal)filedata.FullChecksum, filedata.Backup);
                    _message = new Message(MessageCode.SetHash,
                                           new ITransmittable[] {_uploaddetails}
                    );
                }

                return _message;
            }
        }

        public override bool TransmissionComplete(Message msg) {
            // The base handler runs first for every reply.
            base.TransmissionComplete(msg);

            switch (msg.Code) {
                case MessageCode.DataChanged:
                    return DataChanged();
                case MessageCode.HashSet:
                    return HashSet(msg);
                default:
                    LogEvent("Unknown response");
                    _message = null;
                    // With _message cleared, the next read of Message reloads the file data and
                    // rebuilds the request.
                    _synchronisationHandler.ReQueueInfoItem(this, IsBackup);
                    return true;
            }
        }

        /// <summary>
        /// Data[0] carries upload details with the server's data id, and an optional Data[1]
        /// carries a file record whose row version is copied.
        /// </summary>
        private bool HashSet(Message msg) {
            // Hey, we got one!
            DetailsRetrieved();

            UploadDetails ud = new UploadDetails(msg.Data[0]);

            File f = null;
            if (msg.Data.Length > 1) {
                f = new File(msg.Data[1]);
            }

            _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
            // The data id and row version are stored only if the file still exists, is not deleted
            // and should still be transferred. Otherwise nothing is queued, but the reply still
            // counts as complete.
            if (_filedata != null && !_filedata.Deleted && _usersession.MetadataHandler.ShouldTransfer(_filedata)) {
                _filedata.DataId = ud.DataId;
                if (f != null) {
                    _filedata.RowVersion = (byte[])f.RowVersion.Clone();
                }

                try {
                    _usersession.MetadataHandler.SaveFileData(_filedata);
                }
                catch (System.IO.FileNotFoundException) {
                    // If saving fails with FileNotFoundException, the reply is reported as not
                    // complete and no upload is queued.
                    return false;
                }

                // An Upload entry in the change log selects DirectUploadObject; any other change
                // uses FileUploadObject.
                if (_filedata.ChangeLogContains(ChangeType.Upload)) {
                    // Was a direct upload
                    QueueUpload(new DirectUploadObject(_usersession, _filedata));
                }
                else {
                    // Was a regular upload
                    QueueUpload(new FileUploadObject(_usersession, _filedata));
                }
            }

            return true;
        }

        /// <summary>
        /// Unlike HashSet, this branch stores no data id and skips the ShouldTransfer check; it
        /// only needs the file to exist and not be deleted.
        /// </summary>
        private bool DataChanged() {
            // Change for data contents!

            // filedata may have already been loaded but might have changed in changed between this
            // and the last transmission
            _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
            if (_filedata != null && !_filedata.Deleted) {
                if (_filedata.ChangeLogContains(ChangeType.Upload)) {
                    // Was a direct upload
                    QueueUpload(new DirectUploadObject(_usersession, _filedata));
                }
                else {
                    // Was a regular upload
                    QueueUpload(new FileUploadObject(_usersession, _filedata));
                }
            }

            return true;
        }

        public override string LogName {
            get { return LOGNAME; }
        }
    }
}
