/*
 * Sends a NOOP request and acts on the reply only when the server answers with UpdateAvailable,
 * handing that message to the user session.
 */
namespace Gardalia.Synchronisation {
    using Gardalia.Objects;
    using Gardalia.Interfaces;

    public class NOOPObject : SyncObject {
        private Message _msg = new Message(MessageCode.NOOP);

        public NOOPObject(IUserSession session) 
            : base(session, string.Empty, true) { }

        public override Message Message {
            get { return _msg; }
        }

        public override SyncDirection Direction {
            get { return SyncDirection.Information; }
        }

        public override string DisplayName {
            get { return null; }
        }

        ///<summary>If the NOOP (No OPeration) message returned something other than a NOOP we handle it here.</summary>
        public override bool TransmissionComplete(Message msg) {
            // Unlike the other sync objects here, this does not call base.TransmissionComplete,
            // and every reply returns true.
            if (msg.Code == MessageCode.UpdateAvailable)
                _usersession.HandleUpdateMessage(msg);
            return true;
        }

        public override string LogName {
            get { return "NOOP"; }
        }
    }
}
