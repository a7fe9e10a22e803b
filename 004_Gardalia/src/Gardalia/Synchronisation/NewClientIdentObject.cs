/*
 * Requests a new client identity from the server and stores the UniqueId from a ClientIdent reply
 * as the session config's ClientIdent.
 */
namespace Gardalia.Synchronisation {
    using Gardalia.Objects;
    using Gardalia.Interfaces;

    public class NewClientIdentObject : SyncObject {
        private const string LOGNAME = "NewClientIdentObject";

        #region Variables
        private Message _message;
        #endregion

        public NewClientIdentObject(IUserSession session) : base(session) {
            // The request is built once and carries a Client made from a fixed label.
            _message = new Message(MessageCode.GetNewClientIdent, new Client("Generated ident"));
        }

        #region Public Properties
        public override Message Message {
            get { return _message; }
        }

        public override bool TransmissionComplete(Message msg) {
            base.TransmissionComplete(msg);
            // Other reply codes leave the stored ident untouched, and only the first data block is
            // read.
            if (msg.Code == MessageCode.ClientIdent) {
                Client c = new Client(msg.Data[0]);
                _usersession.Config.ClientIdent = c.UniqueId;
            }

            return true;
        }

        public override SyncDirection Direction {
            get { return SyncDirection.Information; }
        }

        public override string LogName {
            get { return LOGNAME; }
        }
        #endregion
    }
}
