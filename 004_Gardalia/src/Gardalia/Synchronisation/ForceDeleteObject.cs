/*
 * Force-deletes a server item, descending into folders first. Message starts as a lazily built
 * GetFileDetails request. Each reply to TransmissionComplete either ends the object or replaces
 * _message with the next step: DeleteFile for a file or an empty folder, GetSubItems for a folder.
 * Children not yet deleted each get their own ForceDeleteObject, and the parent requeues itself to
 * fetch its details again until the folder is empty. A FileDeleted reply removes the local
 * metadata.
 */
namespace Gardalia.Synchronisation
{
    using System;
    using Gardalia.Interfaces;
    using Gardalia.Objects;

    public class ForceDeleteObject : SyncObject
    {
        private const string LOGNAME = "ForceDeleteObject";

        private string _fileid;

        private Message _message;

        /// <summary>
        /// The server's record, set only once FileDetails finds the item not yet deleted;
        /// DisplayName stays null until then.
        /// </summary>
        private File _file;

        public ForceDeleteObject(IUserSession session, string fileid)
            : base(session, fileid)
        {
            this._fileid = fileid;
        }

        /// <summary>
        /// Built on first read; after TransmissionFail clears it, the next read rebuilds the same
        /// GetFileDetails request from _fileid and IsBackup.
        /// </summary>
        public override Message Message
        {
            get
            {
                if (this._message == null)
                {
                    this._message = new Message(MessageCode.GetFileDetails, new FileId(this._fileid, this.IsBackup));
                }

                return this._message;
            }
        }

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            switch (msg.Code)
            {
                case MessageCode.FileDetails:
                    return this.FileDetails(msg);

                case MessageCode.SubItems:
                    return this.SubItems(msg);

                // Failures while removing the metadata are swallowed, so the reply still counts as
                // handled.
                case MessageCode.FileDeleted:
                    try
                    {
                        this._usersession.MetadataHandler.DeleteFileMetaData(this.UniqueIdentifier, true, false);
                    }
                    catch
                    {
                    }

                    return true;

                // Unrecognised codes end processing with true.
                default:
                    return true;
            }
        }

        public override string DisplayName
        {
            get
            {
                return this._file == null ? null : string.Format(this.GetResourceString("Sync_DeletingFile"), this._file.Name);
            }
        }

        public override SyncDirection Direction
        {
            get
            {
                return SyncDirection.Up;
            }
        }

        // Need to override so that we can remove the message we have already used
        // so that, in the case that we reset the message after it has already been used,
        // we can ensure we know about it and don't try and reuse it when we ask 'Messages'
        // which messages we contain.
        public override void TransmissionFail(FailureReason reason, string message)
        {
            // discard the message.
            this._message = null;

            // carry out orginal instructions.
            base.TransmissionFail(reason, message);
        }

        /// <summary>
        /// Example: three children with one already deleted yields two new ForceDeleteObjects and a
        /// requeue that asks for this folder's details again. A later pass where every child is
        /// deleted, or none are returned, sends DeleteFile.
        /// </summary>
        private bool SubItems(Message msg)
        {
            File[] subFiles = new File[msg.Data.Length];
            int index = 0;
            foreach (byte[] data in msg.Data)
            {
                File f = new File(data);

                subFiles[index] = f;
                index++;
            }

            bool emptyFolder = true;
            bool addedSubItems = false;
            foreach (File f in subFiles)
            {
                // A DeletedDate other than MinValue marks a child already deleted on the server,
                // so it neither keeps the folder non-empty nor gets a delete of its own.
                if (f.DeletedDate != DateTime.MinValue)
                {
                    continue;
                }

                emptyFolder = false;
                GardaliaFileData local = this._usersession.MetadataHandler.LoadFileData(f.Id);

                // This object will also verify that this item no longer exists on the server.
                // If it does it will give up.
                this.Transmit(new SyncItem(new ForceDeleteObject(this._usersession, f.Id)));
                addedSubItems = true;
            }

            // An empty data array also lands here, so a folder without children is deleted
            // directly.
            if (emptyFolder)
            {
                this._message = new Message(MessageCode.DeleteFile, this._file);
                return false;
            }

            if (addedSubItems)
            {
                // Rebuilt from _file rather than _fileid, so the backup flag comes from the
                // server's record.
                this._message = new Message(MessageCode.GetFileDetails, new FileId(this._file.Id, this._file.Backup));
                this.ReQueue();
            }

            return true;
        }

        /// <summary>
        /// Reads only the first data entry. It stops with true if the server already marks the item
        /// deleted, or if local metadata exists and is not deleted, since the item has then been
        /// recreated locally.
        /// </summary>
        private bool FileDetails(Message msg)
        {
            File f = new File(msg.Data[0]);

            if (f.DeletedDate != DateTime.MinValue)
            {
                return true;
            }

            this._file = f;

            GardaliaFileData fileData = this._usersession.MetadataHandler.LoadFileData(f.Id);
            if (fileData != null && !fileData.Deleted)
            {
                this.LogEvent("File data has been recreated for {0}, exiting", f.Id);
                return true;
            }
            
            // provide a notification of processed.
            this.DetailsRetrieved();

            // Files are deleted straight away; folders first ask for their sub-items, which come
            // back through SubItems.
            this._message = f.Type == FileType.File ? new Message(MessageCode.DeleteFile, f) : new Message(MessageCode.GetSubItems, f);

            return false;
        }
    }
}
