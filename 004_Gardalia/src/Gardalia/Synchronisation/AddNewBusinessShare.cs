/*
 * Sends a request to create a business share for one file, together with a list of address book
 * entries, and lets a caller block until the server answers. Message puts the share info first and
 * appends each entry. TransmissionComplete dispatches on the reply code. ShareCreated and
 * ShareExists fill Share and set Success, and ShareCreated also fills Accounts; any other code,
 * like TransmissionFail, leaves Success false. Every one of these paths ends in Complete, which
 * signals the wait object that WaitForFinish blocks on.
 */
using System.Collections.Generic;

using Gardalia.Data;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Messaging;
using Gardalia.Objects;

namespace Gardalia.Synchronisation
{
    public class AddNewBusinessShare : SyncObject, ICompletable
    {
		#region "Vars"

        private const string LOGNAME = "AddNewBusinessShare";

		private bool _success = false;
		private bool _timedout = false;

        /// <summary>
        /// Signalled by Complete and waited on by WaitForFinish; it is the only link between the
        /// code handling replies and a caller waiting for the outcome.
        /// </summary>
        private IWaitObject _waitEvent;

        private ShareInfo shareinfo;

        private List<AddressBookEntry> privateUsers;
		#endregion
        #region Constructors

        public AddNewBusinessShare(IUserSession usersession, ShareInfo Info, List<AddressBookEntry> Users )
            : base(usersession, Info.FileId)
		{
			_success = false;

            _waitEvent = usersession.Factory.GetWaitObject(false);

            shareinfo = Info;

            privateUsers = Users;
		}

		#endregion
		#region Properties

		public bool Success
		{
			get { return _success; }
		}

		public ShareDetails Share { get; private set; }

        public List<Account> Accounts { get; private set; }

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
            get { return GetResourceString("AddNewShare_DisplayName"); }
        }

        public override Message Message
        {
            get
            {
                // The share info is always element 0 and each address book entry follows in list
                // order.
                List<ITransmittable> datalist = new List<ITransmittable> { shareinfo };

                datalist.AddRange(privateUsers.ToArray());
            
                return new Message(MessageCode.CreateBusinessShare, datalist.ToArray());
            }
        }


        #endregion
        
        #region Events

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);

            switch (msg.Code)
            {
                case MessageCode.ShareCreated:
                    return ShareCreated(msg);
                case MessageCode.ShareExists:
                    return ShareExists(msg);
                default:
                    return Error(msg);
            }
        }

		public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
		{
			_success = false;

			Complete();
		}

		#endregion
		#region Update

        private bool ShareCreated(Message msg)
        {
			// Data[0] is read as the share and every later element as an Account, so a reply of
			// three elements gives one share and two accounts, and a one-element reply gives an
			// empty Accounts list.
			Share = new ShareDetails(msg.Data[0]);
            Accounts = new List<Account>();
            for (int i = 1; i < msg.Data.Length; i++)
            {
                Accounts.Add(new Account(msg.Data[i]));
            }
			
			// Local metadata gets the new share id and type only when file data exists for the
			// share's FileId.
			GardaliaFileData file = _usersession.MetadataHandler.LoadFileData(Share.FileId);
			if (file != null)
			{
				file.ShareId = Share.ShareID;
                file.ShareType = Share.ShareType;
				_usersession.MetadataHandler.SaveFileData(file);
				_usersession.MetadataHandler.ShowFileAsChanged(file);
				_success = true;
			}
			// Success is set even when no local file data was found.
			_success = true;
			Complete();

			return true;
        }

        private bool ShareExists(Message msg)
        {
			// An existing-share reply with no data counts as an error; on this path Accounts is
			// never assigned.
			if (msg.Data.Length == 0)
			{
				return Error (msg);
			}
			Share = new ShareDetails(msg.Data[0]);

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

		#endregion
		#region ICompletable Members

		public void Complete()
		{
			_waitEvent.Set();
		}

		public void WaitForFinish(bool timeout)
		{
			// With timeout, TimedOut records whether TIMEOUT elapsed before the signal; without
			// it, the wait is unbounded and TimedOut keeps its last value.
			if (timeout)
			{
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
		/// Abort does nothing, so a waiting caller is released only by a reply, a failure or the
		/// timeout.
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
