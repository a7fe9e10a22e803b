/*
 * Asks the server which transfer server and port to use, and exposes them through Server and Port
 * and through the OnGotTransferServer event. A TransferServer reply stores the values, raises the
 * event and then signals the wait object. An Unavailable reply clears them to null and 0, and any
 * other code is logged and answered with false. A transmission failure raises OnFailed before the
 * base failure handling runs.
 */
namespace Gardalia.Synchronisation {
    using Gardalia.Objects;
    using Gardalia.Interfaces;


    public class GetTransferServer : SyncObject, ICompletable {
        private const string LOGNAME = "GetTransferServer";
        private Message _message;
        private int _port;
        private string _server;
        private IWaitObject _waitEvent;
        private bool _timedout = false;

        public GetTransferServer(IUserSession session)
            : base(session) {
            _waitEvent = session.Factory.GetWaitObject(false);
            _message = new Message(MessageCode.GetTransferServer);
        }

        public event GotTransferServerDelegate OnGotTransferServer;

        public event TransmissionFailedDelegate OnFailed;

        public int Port {
            get { return _port; }
        }

        public string Server {
            get { return _server; }
        }

        public override SyncDirection Direction {
            get { return SyncDirection.Information; }
        }

        public override string DisplayName {
            get { return GetResourceString("GetTransferServer_DisplayName"); }
        }

        public override Message Message {
            get { return _message; }
        }

        /// <summary>
        /// Complete is called once the transfer server arrives, so WaitForFinish returns then or
        /// through its timeout.
        /// </summary>
        public override bool TransmissionComplete(Message msg) {
            base.TransmissionComplete(msg);

            switch (msg.Code) {
                case MessageCode.TransferServer:
                    // Handlers of OnGotTransferServer run synchronously inside GotTransferServer,
                    // so a thread in WaitForFinish is released only after they return.
                    GotTransferServer(msg);
                    Complete();
                    break;

                case MessageCode.Unavailable:
                    // Unlike the TransferServer branch, this one does not call Complete.
                    _server = null;
                    _port = 0;
                    break;

                default:
                    LogEvent("Could not get transfer server, trying again");
                    return false;
            }

            return true;
        }

        public override void TransmissionFail(FailureReason reason, string message) {
            if (OnFailed != null)
                OnFailed();
            base.TransmissionFail(reason, message);
        }

        private void GotTransferServer(Message msg) {
            // Only the first data block of the reply is read.
            TransferServer xfer = new TransferServer(msg.Data[0]);
            _port = xfer.Port;
            _server = xfer.Server;
            if (OnGotTransferServer != null)
                OnGotTransferServer(_server, _port);
        }

        public void Complete() {
            _waitEvent.Set();
        }

        public void WaitForFinish(bool timeout) {
            // TimedOut reflects only the most recent timed wait; an untimed wait leaves it
            // unchanged.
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
    }
}
