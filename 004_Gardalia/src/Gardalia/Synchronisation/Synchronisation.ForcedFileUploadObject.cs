using Gardalia.Objects;
using Gardalia.Interfaces;
using Gardalia.Exceptions;
using Gardalia.Communications;
using Gardalia.Crypto;
using Gardalia.Communications.BufferPool;
using System.Net.Sockets;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// This will force the client to upload a file that has failed to upload on an offline event
    /// This is because the synch for this type of sync object still checks when the file was last modified
    /// and if it is succesfull is adds the file to a changes list so that it will re upload the file with its changes
    /// but because the upload is corrupt the file will not have same changes so it will never be uploaded
    /// </summary>
    public class ForcedFileUploadObject : SyncObject
    {
        #region Constructor

        public ForcedFileUploadObject(IUserSession session, string fileid)
            : base(session, fileid)
        {
        }

        #endregion

        #region Events

        #endregion

        #region Instance Variables

        

        private Message _message;
        private const string LOGNAME = "ForcedFileUploadObject";

        #endregion

        #region Properties

        public override SyncDirection Direction
        {
            get
            {
                return SyncDirection.Information;
            }
        }

        public override Message Message
        {
            get
            {
                if (_message == null)
                {
                    GardaliaFileData fd = _usersession.MetadataHandler.LoadFileData(UniqueIdentifier);
                    if (fd == null || fd.Deleted || fd.Online || fd.ChangeLogContains(ChangeType.Contents))
                    {
                        _message = new Message(MessageCode.CannotUploadFile, new FileId(UniqueIdentifier, (fd == null)?false:fd.Backup));
                        return _message;
                    }

                    // ok we are going to clear its data id, and log an upload contents change
                    fd.DataId = 0;
                    _usersession.MetadataHandler.LogChange(fd, ChangeType.Contents);
                }
                return _message;
            }
        }
        
        public override bool TransmissionComplete(Message msg)
        {
           // this will cause the sync object to be sent back to the queue so that it will go back round the sync object list
            return true;
        }

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }

        #endregion

        #region Methods

        #endregion
    }
}
