/*
 * Fetches the comments on one file from the server and lets a caller block until they arrive.
 * Message rebuilds the request on every access. TransmissionComplete sends Success,
 * GotFileComments and NoFileComments replies to FileCommentsRetrieved, which unpacks each data
 * entry into Comments, resets FailedCount and sets Success before calling Complete. Error replies
 * and failed transmissions clear Success and also call Complete, so a waiter in WaitForFinish is
 * released on each of those paths.
 */
using System.Collections.Generic;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation
{
    public class RetrieveFileComments : SyncObject, ICompletable
    {
        private const string LOGNAME = "RetrieveFileComments";
        private bool _success = false;
        private int _failedcount;
        /// <summary>
        /// Null until a comment reply is handled. An error or a failed transmission leaves it null,
        /// so callers should test Success first.
        /// </summary>
        private FileComment[] comments;
        private IWaitObject _waitEvent;
        private bool _timedout = false;
        private GardaliaFileData _file = null;

        public RetrieveFileComments(IUserSession session, GardaliaFileData fileData)
            : base(session)
        {
            _success = false;
            _waitEvent = session.Factory.GetWaitObject(false);
            _file = fileData;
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

        public FileComment[] Comments
        {
            get
            {
                return comments;
            }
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
                return GetResourceString("RetrieveFileComments_DisplayName");
            }
        }

        public override Message Message
        {
            get
            {
                // Only FileId and CommentorId carry state. Id is -1 and the text fields are empty,
                // and CommentDate is taken fresh on each access.
                FileComment com = new FileComment()
                {
                    FileId = _file.Id,
                    CommentorId = _usersession.Account.Id,
                    Comment = string.Empty,
                    CommentorName = string.Empty,
                    Id = -1,
                    CommentDate = System.DateTime.Now
                };

                return new Message(MessageCode.FileGetComments,
                    new ITransmittable[] { com });
            }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);

            switch (msg.Code)
            {
                case MessageCode.Success:
                case MessageCode.GotFileComments:
                case MessageCode.NoFileComments:
                    return FileCommentsRetrieved(msg);
                case MessageCode.Error:
                    return Error(msg);
                // Any other code returns true without calling Complete. Success and Comments are
                // left untouched, and this reply does not release the waiter.
                default:
                    return true;
            }
        }

        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            _success = false;
            Complete();
        }

        private bool FileCommentsRetrieved(Message msg)
        {
            List<FileComment> commentList = new List<FileComment>();
            // Each data entry is unpacked into a new FileComment in order; with zero entries,
            // Comments becomes an empty array rather than null.
            for (int i = 0; i < msg.Data.Length; i++)
            {
                FileComment comment = new FileComment();
                comment.Unpack(msg.Data[i]);
                commentList.Add(comment);
            }

            comments = commentList.ToArray();

            // Success and the reset count are set before Complete, so a caller woken by the wait
            // object sees them.
            _failedcount = 0;
            _success = true;
            Complete();
            return true;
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
                // A false result from the timed wait is stored in TimedOut.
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
