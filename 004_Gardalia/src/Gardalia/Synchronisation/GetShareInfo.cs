/*
 * Requests details for a batch of shared files given at construction and collects one ShareDetails
 * per reply data block into ShareInformation. A ShareDetails reply sets Success and signals the
 * wait object. An Error reply clears the results and signals it too. Callers block in
 * WaitForFinish until one of those two replies is handled or the timeout runs out.
 */
namespace Gardalia.Synchronisation {
    using Gardalia.Objects;
    using Gardalia.Interfaces;

    public class GetShareInfo : SyncObject, ICompletable {
        private const string LOGNAME = "GetShareInfo";
        private SharedFile[] _shares;
        private ShareDetails[] _sharedetails;
        #region Variables
        private IWaitObject _waitEvent;
        private bool _success = false;
        private bool _timedout = false;
        #endregion

        public GetShareInfo(IUserSession session, SharedFile[] shares)
            : base(session) {
            _waitEvent = session.Factory.GetWaitObject(false);
            _shares = shares;
        }

        #region Public Properties
        public ShareDetails[] ShareInformation {
            get { return _sharedetails; }
        }

        public bool Success {
            get { return _success; }
        }

        public override SyncDirection Direction {
            get { return SyncDirection.Up; }
        }

        public override string DisplayName {
            get { return GetResourceString("GetShareInfo_DisplayName"); }
        }

        public override Message Message {
            // The SharedFile array is passed as ITransmittable[] through array covariance, and a
            // fresh request is built on every read of Message.
            get { return new Message(MessageCode.GetShareDetails, (ITransmittable[])_shares); }
        }
        #endregion

        #region New methods
        public override bool TransmissionComplete(Message msg) {
            base.TransmissionComplete(msg);

            switch (msg.Code) {
                case MessageCode.ShareDetails:
                    return ShareDetails(msg);
                case MessageCode.Error:
                    return Error(msg);
            }
            // Other reply codes return true here without setting results or calling Complete.
            return true;
        }

        private bool ShareDetails(Message msg) {
            // Extract and processing of messages
            ShareDetails[] sharedetail = new ShareDetails[msg.Data.Length];
            int i = 0;
            // Blocks map one-to-one and in order onto the result. A reply with two blocks gives
            // two ShareDetails, and an empty one gives an empty array with Success still true.
            foreach (byte[] b in msg.Data)
                sharedetail[i++] = new ShareDetails(b);            

            _sharedetails = sharedetail;
            _success = true;
            Complete();

            return true;
        }

        private bool Error(Message msg) {
            _sharedetails = null;
            _success = false;
            Complete();
            return true;
        }

        public void Complete() {
            _waitEvent.Set();
        }

        public void WaitForFinish(bool timeout) {
            if (timeout)
                _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            else
                _waitEvent.WaitOne();
        }

        public bool TimedOut {
            get { return _timedout; }
        }

        public void Abort() {
            
        }

        public override string LogName {
            get { return LOGNAME; }
        }
        #endregion
    }
}
