/*
 * Reports the total backup size and the remaining size to the server in one message built in the
 * constructor, as two long values in that order. TransmissionComplete marks Success only when the
 * reply echoes the UpdateClientBackupSize code. It calls Complete on every reply, so a caller
 * blocked in WaitForFinish is released either way.
 */
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation
{
    public class UpdateBackupStats : SyncObject, ICompletable
    {
        private const string LOGNAME = "UpdateBackupStats";
        private bool _success = false;
        private IWaitObject _waitEvent;
        private bool _timedout = false;
        private Message _message;

        public UpdateBackupStats(IUserSession usersession, long totalBackupSize, long remainingSize)
            : base(usersession)
        {
            _waitEvent = usersession.Factory.GetWaitObject(false);
            _success = false;
            _message = new Message(MessageCode.UpdateClientBackupSize, new ITransmittable[] { new LongWrapper(totalBackupSize), new LongWrapper(remainingSize) });
        }

        public bool Success
        {
            get { return _success; }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Sync; }
        }
        public override Message Message
        {
            get
            {
                return _message;
            }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            // A reply with any other code is taken as a failure, yet TransmissionComplete still
            // returns true.
            if (msg.Code == MessageCode.UpdateClientBackupSize)
            {
                _success = true;
            }
            Complete();
            return true;
        }

        public override string LogName
        {
            get { return LOGNAME; }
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
                // With timeout set, a false result from the wait sets TimedOut, and Success stays
                // false unless a reply already arrived.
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
    }
}
