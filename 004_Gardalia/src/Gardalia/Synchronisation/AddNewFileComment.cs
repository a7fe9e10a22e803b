/*
 * Sends one new comment on a file to the server and lets a caller wait for the reply. Message
 * builds the comment from the stored text, the session's account id and the file's id. A Success
 * reply sets Success and, when data is present, parses NewComment from the first element. Every
 * reply and every transmission failure calls Complete, which signals the wait object that
 * WaitForFinish blocks on.
 */
using System;
using Gardalia.Data;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation
{
    public class AddNewFileComment : SyncObject, ICompletable
    {
		#region "Vars"

        private const string LOGNAME = "AddNewFileComment";

		private int _failedcount;
		private bool _success = false;
		private bool _timedout = false;

        private IWaitObject _waitEvent;
		
		GardaliaFileData _file = null;
		string _comment = null;

		#endregion
        #region Constructors

        public AddNewFileComment(IUserSession session, GardaliaFileData fileData, string comment) : base(session)
		{
			_success = false;

            _waitEvent = session.Factory.GetWaitObject(false);
			
			_file = fileData;
			_comment = comment;
		}

		#endregion
		#region Properties

		public bool Success
		{
			get { return _success; }
		}

		public int FailedCount
		{
			get { return _failedcount; }
		}

		public FileComment NewComment { get; private set; }

		#endregion


        #region Abstract Properties

        public override bool CanRequeue
        {
            get { return false; }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Up; }
        }

        #endregion

        #region Abstract Properties

        public override string DisplayName
        {
            get { return GetResourceString("AddNewFileComment_DisplayName"); }
        }

        public override Message Message
		{
			get 
			{
				// Built anew on each read, so CommentDate is the local time of that read, and Id
				// -1 with an empty CommentorName marks a comment not yet stored.
				return new Message(MessageCode.FileAddComment, new FileComment()
															   { 
																   Comment = _comment,
																    CommentorId = _usersession.Account.Id,
																    FileId = _file.Id,
																    CommentDate = DateTime.Now, //should really let the server set this but np ;)
																    CommentorName = string.Empty,
																    Id = -1
															   }); 
			}
        }


        #endregion
        
        #region Events
        
        public override bool TransmissionComplete(Message msg)
        {
			base.TransmissionComplete(msg);

			switch(msg.Code)
			{
				case MessageCode.Success:
					_success = true;
					
					// A Success reply without data leaves NewComment null while Success is true.
					if (msg.Data.Length > 0)
						NewComment = new FileComment(msg.Data[0]);
					
					Complete();
					return _success;
				case MessageCode.Error:
					return Error(msg);
			}
			
			// Replies other than Success and Error also call Complete, leaving Success false.
			Complete();
			return true;
        }
		
		public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
		{
			_success = false;
			
			Complete();
		}
		
		#endregion
		#region Update

		private bool Error(Message msg)
		{
			_success = false;
			
			Complete();
			
			return true;
		}

		#endregion
		#region ICompletable Members

		public void Complete()
		{
			_waitEvent.Set();
		}

		public void WaitForFinish(bool timeout)
		{
			if (timeout)
			{
				// TimedOut is true only when the wait ran for TIMEOUT without Complete being
				// called.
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

		/// <summary>
		/// Abort does nothing, so only a reply, a failure or the timeout ends a wait.
		/// </summary>
		public void Abort()
		{}

		#endregion

		public override string LogName
		{
			get { return LOGNAME; }
		}
    }
}
