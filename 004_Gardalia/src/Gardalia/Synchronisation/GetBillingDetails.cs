/*
 * Requests billing details with one fixed GetBillingDetails message and lets a caller block in
 * WaitForFinish until the reply or a failure is handled. A GetBillingDetails reply is parsed from
 * its first data block into Wrapper. Any other reply code, or a failed transmission, leaves
 * Success false. Every path through TransmissionComplete and TransmissionFail calls Complete,
 * which sets the shared wait object and releases the waiter.
 */
namespace Gardalia.Synchronisation {
    using Gardalia.Objects;
    using Gardalia.Interfaces;

    public class GetBillingDetails : SyncObject, ICompletable {
        private const string LOGNAME = "GetBillingDetails";

        #region Variables
        private Message _message = new Message(MessageCode.GetBillingDetails);
        private bool _success = false;
        private bool _timedout = false;
        private IWaitObject _waitEvent;
        #endregion

        public GetBillingDetails(IUserSession session) : base(session) {
            _success = false;
            _waitEvent = session.Factory.GetWaitObject(false);
        }

        #region Public Properties
        public BillingDetailsWrapper Wrapper { get; private set; }
        public bool Success {
            get { return _success; }
        }

        public override bool CanRequeue {
            get { return false; }
        }

        public override SyncDirection Direction {
            get { return SyncDirection.Up; }
        }

        public override string DisplayName {
            get { return string.Empty; }
        }

        public override Message Message {
            get { return _message; }
        }
        #endregion

        #region New methods
        public override bool TransmissionComplete(Message msg) {
            base.TransmissionComplete(msg);

            switch(msg.Code){
                case MessageCode.GetBillingDetails:
                    return BillingDetails(msg);
            }

            _success = false;
            Complete();

            return true;
        }

        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException) {
            _success = false;
            Complete();
        }


        private bool BillingDetails(Message msg) {
            try {
                // Success is set before parsing, so it ends true only if the BillingDetailsWrapper
                // constructor does not throw. On a throw the catch resets it, and Wrapper keeps
                // its earlier value, which is null on a fresh object.
                _success = true;
                this.Wrapper = new BillingDetailsWrapper(msg.Data[0]);
            } catch { _success = false; }

            Complete();

            return true;
        }

        // ICompletable Members
        public void Complete() {
            _waitEvent.Set();
        }

        public void WaitForFinish(bool timeout) {
            // With timeout, this waits at most the inherited TIMEOUT and records in TimedOut
            // whether the wait expired. Without it, it blocks until Complete is called.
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
