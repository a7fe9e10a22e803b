/*
 * Asks for the user's linked accounts and parses a LinkedAccounts reply into one LinkedAccount per
 * data block, in order. Success turns true only on that reply code, and any other code leaves
 * Accounts and Success as they were. TransmissionComplete signals the wait object in every case,
 * and WaitForFinish blocks on it.
 */
namespace Gardalia.Synchronisation {
    using Gardalia.Objects;
    using Gardalia.Interfaces;

    public class GetLinkedAccountsObject : SyncObject, ICompletable {
        private const string LOGNAME = "GetLinkedAccountsObject";
        private IWaitObject _waitEvent;

        #region Variables
        private LinkedAccount[] _accounts;
        private bool _success = false;
        private bool _timedout = false;
        #endregion

        #region Constructors and Destructors
        public GetLinkedAccountsObject(IUserSession session) : base(session) {
            _waitEvent = session.Factory.GetWaitObject(false);
        }
        #endregion

        #region Public Properties
        public bool Success {
            get { return _success; }
        }

        public LinkedAccount[] Accounts {
            get { return _accounts; }
        }

        public override SyncDirection Direction {
            get { return SyncDirection.Information; }
        }

        public override string DisplayName {
            get { return GetResourceString("GetLinkedAccountsObject_DisplayName"); }
        }

        public override Message Message {
            // A new request with no data is built on every read of Message.
            get { return new Message(MessageCode.GetLinkedAccounts); }
        }
        #endregion

        #region New methods
        public override bool TransmissionComplete(Message msg) {
            base.TransmissionComplete(msg);
            // The finally calls Complete even if a LinkedAccount constructor throws, so a waiter
            // is released. The exception still propagates, and the true return is not reached.
            try {
                if (msg.Code == MessageCode.LinkedAccounts) {
                    // An empty Data array yields an empty Accounts array with Success true.
                    _accounts = new LinkedAccount[msg.Data.Length];
                    for (int i = 0; i < msg.Data.Length; i++)
                        _accounts[i] = new LinkedAccount(msg.Data[i]);

                    _success = true;
                }
            } finally {
                Complete();
            }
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
