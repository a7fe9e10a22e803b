/*
 * Uploads map data and metadata for one file as a single SendMetadata message built in the
 * constructor: the packed file id comes first, then the map bytes, then the metadata bytes. Any
 * reply is accepted by returning true after the base handling, and there is no success flag or
 * wait object to signal.
 */
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation
{
    public class UploadMetadataObject : SyncObject
    {
        private const string LOGNAME = "UploadMetadataObject";

        private Message _message;

        public UploadMetadataObject(IUserSession session, FileId file, byte[] mapdata, byte[] metadata) : base(session)
        {
            _message = new Message(MessageCode.SendMetadata, new byte[][] { file.Pack(), mapdata, metadata });
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Up; }
        }
        public override string DisplayName
        {
            get { return GetResourceString("UploadMetadataObject_DisplayName"); }
        }
        public override Message Message
        {
            get { return _message; }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            return true;
        }

        public override string LogName
        {
            get { return LOGNAME; }
        }
    }
}
