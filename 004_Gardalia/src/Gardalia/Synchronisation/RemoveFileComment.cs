/*
 * Asks the server to delete one comment on a file and lets a caller block until the outcome is
 * known. The request is rebuilt on every Message access. A Success reply, an Error reply and a
 * failed transmission each set Success and then call Complete, which signals the wait object that
 * WaitForFinish blocks on. A Success reply is the only path that sets Success to true.
 */
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation
{
    public class RemoveFileComment : SyncObject, ICompletable
    {
        private const string LOGNAME = "RemoveFileComment";
        private bool _success = false;
        private int _failedcount;
        private IWaitObject _waitEvent;
        private bool _timedout = false;
        private GardaliaFileData _file = null;
        private int _commentId = -1;

        public RemoveFileComment(IUserSession session, GardaliaFileData fileData, int commentId)
            : base(session)
        {
            _success = false;
            _waitEvent = session.Factory.GetWaitObject(false);
            _file = fileData;
            _commentId = commentId;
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
                return GetResourceString("RemoveFileComment_DisplayName");
            }
        }

        public override Message Message
        {
            get
            {
                // Only the comment id, the account id and the file id are taken from state. The
                // other fields get empty strings and the current time, so CommentDate changes with
                // each access.
                return new Message(MessageCode.FileDeleteComment,
                    new ITransmittable[] { new FileComment(){
                        Id = _commentId,
                        CommentorId = _usersession.Account.Id,
                        FileId = _file.Id,
                        Comment = string.Empty,
                        CommentDate = System.DateTime.Now,
                        CommentorName = string.Empty
                    }});
            }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);

            switch (msg.Code)
            {
                case MessageCode.Success:
                    _success = true;
                    Complete();
                    return true;
                case MessageCode.Error:
                    return Error(msg);
                // Other reply codes return true without signalling the wait object and leave
                // Success as it was.
                default:
                    return true;
            }
        }

        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            // A failed transmission is reported as unsuccessful and still wakes a waiter; reason,
            // message and ThrowException are not used here.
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
                // A false result from the timed wait sets TimedOut. A waiter should check TimedOut
                // before relying on Success, since Success stays false when no reply arrived.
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
