using System;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Scanner;
using Gardalia.Notifications;
using Gardalia.Synchronisation;

namespace Gardalia.Synchronisation.DownSync
{
	/// <summary>
	/// DownSyncShares.
	/// </summary>
	public class DownSyncShares : SyncObject, ICompletable
	{
		/// <summary>
		/// Runs the share refresh as three requests: get server time, then get shares since _since
		/// up to that time, then commit that time as the new starting point.
		/// </summary>
		private const string LOGNAME = "DownSyncShares";
		
		private byte[] _since;
		private Message _message;
		private byte[] _servertime;
		private string _displayname;
		private IWaitObject _waitEvent;
		private bool _timedout = false;
		private bool _sent = false;

		/// <summary>
		/// Initializes a new instance of the <see cref="Gardalia.Synchronisation.DownSync.DownSyncShares"/> class.
		/// </summary>
		/// <param name="session">Session.</param>
		/// <param name="since">Since.</param>
		public DownSyncShares(IUserSession session, byte[] since) : base(session)
		{
			_displayname = GetResourceString("DownSyncShares_DisplayName");
			_waitEvent = session.Factory.GetWaitObject(false);
			
			_since = since;
			
			// First request of the sequence; the reply is handled by ServerTime.
			_message = new Message(MessageCode.GetServerTime, new IntWrapper(3));
		}

		/// <summary>
		/// Gets the message.
		/// </summary>
		/// <value>The message.</value>
		public override Message Message
		{
			get { return _message; }
		}

		/// <summary>
		/// Gets the direction.
		/// </summary>
		/// <value>The direction.</value>
		public override SyncDirection Direction
		{
			get { return SyncDirection.Sync; }
		}

		/// <summary>
		/// Transmissions the complete.
		/// </summary>
		/// <returns><c>true</c>, if complete was transmissioned, <c>false</c> otherwise.</returns>
		/// <param name="msg">Message.</param>
		public override bool TransmissionComplete (Message msg)
		{
			bool ret;

			// Returning false keeps this item active for the next request now held in _message;
			// returning true ends it.
			switch(msg.Code)	
			{
				case MessageCode.ServerTime:
					ret = ServerTime(msg);
					break;
					
				case MessageCode.ServerTimeCommitted:
					ret = ServerTimeCommitted(msg);
					break;
					
				case MessageCode.TryAgainLater:
					ret = TryAgainLater(msg);
					break;
					
				case MessageCode.Shares:
					ret = Shares(msg);
					break;
					
				default:
					ret = true;
					break;
			}
			
			return ret;
		}
		
		/// <summary>
		/// Servers the time committed.
		/// </summary>
		/// <returns><c>true</c>, if time committed was servered, <c>false</c> otherwise.</returns>
		/// <param name="msg">Message.</param>
		private bool ServerTimeCommitted(Message msg)
		{
			// The new starting point is stored only after the server confirms the commit, so an
			// interrupted run repeats the same window rather than skipping it.
			_usersession.Config.LastDownSyncShares = _servertime;

			return true;
		}

		/// <summary>
		/// Gets the name of the display.
		/// </summary>
		/// <value>The name of the display.</value>
		public override string DisplayName
		{
			get { return _displayname; }
		}

		/// <summary>
		/// Servers the time.
		/// </summary>
		/// <returns><c>true</c>, if time was servered, <c>false</c> otherwise.</returns>
		/// <param name="msg">Message.</param>
		private bool ServerTime(Message msg)
		{
			// Only the first data element is read; the captured time is the upper bound of this
			// query and the value committed at the end.
			TimeStamp servertime = new TimeStamp(msg.Data[0]);
			_servertime = servertime.Index;

			_message = new Message(MessageCode.GetShares,
			                       new TimeStamp(_since, true),
			                       new TimeStamp(_servertime, true));

		    return false;
		}
		
		/// <summary>
		/// Shareses the specified message.
		/// </summary>
		/// <param name="msg">Message.</param>
		private bool Shares(Message msg)
		{
		    // This array is never filled; each entry is decoded from msg.Data and handled on its
		    // own.
		    SharedFile[] shares = new SharedFile[msg.Data.Length];
		    foreach(byte[] buffer in msg.Data)
		    {
		        SharedFile share = new SharedFile(buffer);
                GardaliaFileData file = _usersession.MetadataHandler.LoadFileData(share.FileID);
                
                // Shares for files with no local metadata are skipped.
                if (file == null)
                    continue;

                bool bCommit = false;
                // A non-minimum DeletedDate means the share was removed, so the local share fields
                // are cleared; it is saved only if they were set.
                if (share.DeletedDate != DateTime.MinValue)
                {
                    if (file.ShareType != ShareType.None || file.ShareId != 0)
                    {
                        file.ShareType = ShareType.None;
                        file.ShareId = 0;
                        bCommit = true;
                    }
                }
                else if (file.ShareId != share.ShareID || file.ShareType != share.ShareType)
                {
                    file.ShareId = share.ShareID;
                    file.ShareType = share.ShareType;
                    bCommit = true;
                }

                if (bCommit)
                {
                    _usersession.MetadataHandler.SaveFileData(file);
                    _usersession.MetadataHandler.ShowFileAsChanged(file);
                }
		    }

            // No changes makes the next share poll less frequent, while any entries reset the
            // interval.
            if (msg.Data.Length == 0)
            {
                _synchronisationHandler.IncreaseShareInterval();
            }
            else
            {
                _synchronisationHandler.ResetShareInterval();
            }
            
		    _message = new Message(MessageCode.CommitServerTime, 
		                           new TimeStamp(_servertime, true), new IntWrapper(3));
            return false;
		}
		
		private bool TryAgainLater(Message msg)
		{
		    // Default back-off of 30000 when the server gives no duration; the value goes to
		    // SetShareInterval unchanged.
		    long duration = 30000;
		    if (msg.Data.Length > 0 && msg.Data[0].Length > 0)
		    {
		        LongWrapper temp = new LongWrapper(msg.Data[0]);
		        duration = temp.Value;
		    }

            _synchronisationHandler.SetShareInterval(duration);
		    
		    return true;
		}

		/// <summary>
		/// Abort this instance.
		/// </summary>
		public void Abort() { }

		/// <summary>
		/// Complete this instance.
		/// </summary>
		public void Complete() { _waitEvent.Set(); }

		/// <summary>
		/// a wait call
		/// </summary>
		public void  WaitForFinish(bool timeout) 
		{
			// After a timeout, if the item has already been sent it waits again with no limit.
			// _sent is never set in this class, so that second wait never runs here.
			if(timeout)
				_timedout = !_waitEvent.WaitOne(TIMEOUT, false);
			else
				_waitEvent.WaitOne();
			
			if(_timedout && _sent)
			{
				_timedout = false;
				_waitEvent.WaitOne();
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance timed out.
		/// </summary>
		/// <value><c>true</c> if timed out; otherwise, <c>false</c>.</value>
		public bool TimedOut { get { return _timedout; } }

		/// <summary>
		/// Used for logging
		/// </summary>
		/// <value>The log name.</value>
		public override string LogName { get { return LOGNAME; } }
	}
}
