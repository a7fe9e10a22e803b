/*
 * Fetches the details of one shared file and the accounts it is shared with. The constructor
 * builds a GetBusinessShareDetails request from the file's Id and ShareId. The reply is routed by
 * code to ShareDetails or Error, and either of them, or any other code, signals the wait object
 * that WaitForFinish blocks on. Share and Accounts hold the parsed results, and Success is true
 * only after a full ShareDetails parse.
 */
namespace Gardalia.Synchronisation {
    using System.Collections.Generic;

    using Gardalia.Objects;
    using Gardalia.Interfaces;

    public class GetBusinessShareInfo : SyncObject, ICompletable {
        private const string LOGNAME = "GetBusinessShareInfo";
        private GardaliaFileData _fileData;

        #region Variables
        private IWaitObject _waitEvent;
        private Message _message;
        private long _shareid;
        private bool _success = false;
        private bool _timedout = false;
        #endregion

        #region Constructors and Destructors
        public GetBusinessShareInfo(IUserSession session, GardaliaFileData fileData) : base(session) {
            _fileData = fileData;
            _waitEvent = session.Factory.GetWaitObject(false);
            // _shareid is kept apart from the file data because ShareDetails may clear it when it
            // rebuilds the request.
            _shareid = _fileData.ShareId;
            _message = new Message(MessageCode.GetBusinessShareDetails, new SharedFile() { FileID = _fileData.Id, ShareID = _shareid });
        }
        #endregion

        #region Public Properties
        public ShareDetails Share { get; private set; }
        public List<Account> Accounts { get; private set; }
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
            get { return _message; }
        }
        #endregion

        #region New methods
        /// <summary>
        /// Codes other than ShareDetails or Error return true and call Complete, so a caller
        /// waiting with no timeout is released.
        /// </summary>
        public override bool TransmissionComplete(Message msg) {
            base.TransmissionComplete(msg);

            switch (msg.Code) {
                case MessageCode.ShareDetails:
                    return ShareDetails(msg);
                case MessageCode.Error:
                    return Error(msg);
            }
            Complete();
            return true;
        }

        private bool ShareDetails(Message msg) {
            this.Share = new ShareDetails(msg.Data[0]);

            // Sometimes we get a shareid when not needed, if so remove it and try again
            if (this.Share.ShareID == 0 && _shareid != 0) {
                // Clearing _shareid before rebuilding also stops this branch from firing a second
                // time: with _shareid at 0, the next ShareDetails reply takes the normal path.
                // Returning false here skips Complete, so the wait stays unset, and Message now
                // returns the rebuilt request.
                _shareid = 0;
                _message = new Message(MessageCode.GetBusinessShareDetails, new SharedFile() { FileID = _fileData.Id, ShareID = _shareid });
                return false;
            }

            this.Accounts = new List<Account>();
            // Data[0] is the share itself and each later block is one account. A reply with three
            // blocks gives one ShareDetails and two Account entries, and a single-block reply
            // gives an empty list.
            for (int i = 1; i < msg.Data.Length; i++)
                this.Accounts.Add(new Account(msg.Data[i]));

            _success = true;
            Complete();

            return true;
        }

        private bool Error(Message msg) {
            // Both results are cleared so a caller cannot read a Share or Accounts value left from
            // an earlier reply once the server has answered with an error.
            this.Share = null;
            this.Accounts = null;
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
