/*
 * Sends the client's NAS count to the server as a single integer and lets a caller block until the
 * reply is handled. TransmissionComplete treats an echoed UpdateClientNasCount code or a Success
 * code as success. An Error reply, any other code and TransmissionFail clear Success. Every one of
 * these paths calls Complete, so a waiter in WaitForFinish is released on all of them.
 */
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation
{
    public class UpdateClientNasCount : SyncObject, ICompletable
    {
        private const string LOGNAME = "UpdateClientNasCount";
        private bool _success = false;
        private int _failedcount;
        private IWaitObject _waitEvent;
        private int _nasCount;
        private bool _timedout = false;

        public UpdateClientNasCount(IUserSession session, int nasCount)
            : base(session)
        {
            _success = false;
            _waitEvent = session.Factory.GetWaitObject(false);
            _nasCount = nasCount;
        }

        public bool Success
        {
            get
            {
                return _success;
            }
        }

        public int FailedCount
        {
            get { return _failedcount; }
        }

        public override bool CanRequeue
        {
            get
            {
                return false;
            }
        }
        public override SyncDirection Direction
        {
            get { return SyncDirection.Up; }
        }

        public override string DisplayName
        {
            get
            {
                // No display text is supplied; callers reading DisplayName get null.
                return null;
            }
        }

        public override Message Message
        {
            get
            {
                // Negative counts are clamped to zero before sending, so -3 goes out as 0 while 5
                // goes out unchanged; the message is rebuilt on each access.
                return new Message(MessageCode.UpdateClientNasCount,
                    new ITransmittable[] { new IntWrapper(_nasCount < 0?0:_nasCount)});
            }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);

            switch (msg.Code)
            {
                case MessageCode.UpdateClientNasCount:
                case MessageCode.Success:
                    _success = true;
                    Complete();
                    return true;
                case MessageCode.Error:
                    return Error(msg);
                default:
                    // An unexpected reply code is counted as a failure but still releases the
                    // waiter.
                    _success = false;
                    Complete();
                    return true;
            }
        }

        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            _success = false;
            Complete();
        }

        private bool Error(Message msg)
        {
            _success = false;
            Complete();
            return true;
        }

        #region ICompletable Members

        public void Complete()
        {
            _waitEvent.Set();
        }

        public void WaitForFinish(bool timeout)
        {
            if (timeout)
            {
                // A false result from the timed wait sets TimedOut, and Success is then false
                // unless a reply already set it.
                _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            }
            else
            {
                _waitEvent.WaitOne();
            }
        }

        public bool TimedOut
        {
            get { return _timedout; }
        }

        #endregion

        /// <summary>
        /// Not Implemented
        /// </summary>
        public void Abort()
        {
        }

        public override string LogName
        {
            get { return LOGNAME; }
        }
    }
}
