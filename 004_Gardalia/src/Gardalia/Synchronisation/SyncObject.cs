/*
 * Wraps server requests as queued synchronisation objects that each build a request message, take
 * the server's reply and record the outcome. For each class, the Message getter supplies the
 * outgoing request. The reply arrives in TransmissionComplete, which switches on the message code
 * and parses the Data blocks into metadata, config or result fields. Apart from DisconnectObject,
 * each class signals a wait event through Complete so that a caller blocked in WaitForFinish wakes
 * and can read Success, TimedOut and the parsed results. Where TransmissionFail is overridden, it
 * also calls Complete, so a transport failure releases the waiter instead of leaving it to time
 * out.
 */
using System;
using System.Collections.Generic;
using Gardalia.Objects;
using Gardalia.Interfaces;
using System.Diagnostics;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Sends one or more ShareInfo records in a single CreateShare request. When the server
    /// answers, it writes the returned share id and type onto each file's local metadata. A caller
    /// usually queues it, waits in WaitForFinish, then reads Success, FailedCount and Shares.
    /// </summary>
    public class AddNewShare : SyncObject, ICompletable
    {
        private const string LOGNAME = "AddNewShare";

        /// <summary>
        /// Request payload; the single-share constructor wraps its argument in a one-element array,
        /// so Message always sends an array.
        /// </summary>
        private ShareInfo[] _shares;
        private bool _success = false;
        private bool _timedout = false;
        /// <summary>
        /// Taken from the response header's FailedFiles; stays 0 until a ShareCreated reply is
        /// handled.
        /// </summary>
        private int _failedcount;
        /// <summary>
        /// Created unsignalled; Complete sets it and WaitForFinish waits on it, linking the thread
        /// that handles the reply to the thread that waits for it.
        /// </summary>
        private IWaitObject _waitEvent;

        /// <summary>
        /// Null until ShareCreated runs, after which it holds one SharedFile per share the server
        /// reported.
        /// </summary>
        private SharedFile[] _sharedfiles = null;


        public AddNewShare(IUserSession session, ShareInfo share)
            : base(session)
        {
            _success = false;
            _waitEvent = session.Factory.GetWaitObject(false);
            _shares = new ShareInfo[1];
            _shares[0] = share;
        }

        public AddNewShare(IUserSession session, ShareInfo[] shares)
            : base(session)
        {
            _success = false;
            _waitEvent = session.Factory.GetWaitObject(false);
            _shares = shares;
        }



        public bool Success
        {
            get { return _success; }
        }

        public int FailedCount
        {
            get { return _failedcount; }
        }

        /// <summary>
        /// Reads null before a ShareCreated reply, and after an error or a transport failure.
        /// </summary>
        public SharedFile[] Shares
        {
            get { return _sharedfiles; }
        }


        public override bool CanRequeue
        {
            get { return false; }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Up; }
        }

        public override string DisplayName
        {
            get
            {
                return (GetResourceString("AddNewShare_DisplayName"));
            }
        }

        public override Message Message
        {
            get 
            { 
                // The whole _shares array goes in one message, so several shares need only one
                // round trip.
                return (new Message(MessageCode.CreateShare, _shares));
            }
        }


        /// <summary>
        /// ShareCreated and Error both end in Complete. Any other code returns without setting the
        /// wait event, so a waiter keeps blocking until the event is set or its own timeout
        /// expires.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);

            switch (msg.Code)
            {
                case MessageCode.ShareCreated:
                    return (ShareCreated(msg));
                case MessageCode.Error:
                    return (Error(msg));
                default:
                    break;
            }
            return true;
        }
        /// <summary>
        /// A transport failure marks the operation unsuccessful and wakes the waiter, so
        /// WaitForFinish does not have to run to its timeout.
        /// </summary>
        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            _success = false;
            Complete();
        }

        /// <summary>
        /// msg.Data[0] is a header carrying ShareCount and FailedFiles, and blocks 1 to ShareCount
        /// are SharedFile records. With ShareCount 3, Data[1], Data[2] and Data[3] fill
        /// _sharedfiles[0], [1] and [2], which is why the loop starts at 1 and stores at i - 1.
        /// </summary>
        private bool ShareCreated(Message msg)
        {
            CreateShareResponse shareResponse = new CreateShareResponse(msg.Data[0]);

            _sharedfiles = new SharedFile[shareResponse.ShareCount];
            for (int i = 1; i < shareResponse.ShareCount + 1; i++)
            {
                SharedFile share = new SharedFile(msg.Data[i]);
                _sharedfiles[i - 1] = share;

                // share the file
                GardaliaFileData file = _usersession.MetadataHandler.LoadFileData(share.FileID);
                // A share whose file has no local metadata is still kept in _sharedfiles but
                // changes nothing on disk.
                if (file != null)
                {
                    // A DeletedDate of DateTime.MinValue means the share has no deletion date, so
                    // the file takes the share's id and type. A dated share resets the file to id
                    // 0 and ShareType.None.
                    if (share.DeletedDate == DateTime.MinValue)
                    {
                        file.ShareId = share.ShareID;
                        file.ShareType = share.ShareType;
                    }
                    else
                    {
                        file.ShareId = 0;
                        file.ShareType = ShareType.None;
                    }
                    // The file is saved before ShowFileAsChanged, so a file reported as changed
                    // already carries the stored share fields.
                    _usersession.MetadataHandler.SaveFileData(file);
                    _usersession.MetadataHandler.ShowFileAsChanged(file);
                    _success = true;
                }
            }
            // Success is reported even when some files failed; callers read FailedCount to learn
            // how many.
            _failedcount = shareResponse.FailedFiles;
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

        public void Complete()
        {
            _waitEvent.Set();
        }

        /// <summary>
        /// With timeout true, the wait is bounded by the inherited TIMEOUT and _timedout records
        /// whether it expired. With false, the call blocks until Complete and _timedout keeps its
        /// earlier value.
        /// </summary>
        public void WaitForFinish(bool timeout)
        {
            if (timeout)
            {
                _timedout = !(_waitEvent.WaitOne(TIMEOUT, false));
            }
            else
            {
                _waitEvent.WaitOne();
            }
        }

        public bool TimedOut
        {
            get
            {
                return _timedout;
            }
        }

        /// <summary>
        /// Empty, so nothing is cancelled: a waiter is released only by a reply, a failure or its
        /// own timeout.
        /// </summary>
        public void Abort()
        {
        }

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }
    }



    /// <summary>
    /// Commits one of the downloads, sync or sharing server-time stamps to the server and, on
    /// confirmation, records it as committed in the session config. The Downloads and Sync stamps
    /// are read from the config when the message is built. Sharing needs the caller to assign
    /// ServerTime first.
    /// </summary>
    public class CommitServerTime : SyncObject, ICompletable
    {
        private const string LOGNAME = "CommitServerTime";

        private IWaitObject _waitEvent;
        private bool _success = false;
        private bool _timedout = false;
        private ServerTimeType _type;
        /// <summary>
        /// Raw timestamp bytes sent in the request and compared again when the confirmation
        /// arrives.
        /// </summary>
        private byte[] _servertime;

        public CommitServerTime(IUserSession session, ServerTimeType type)
            : base(session, string.Empty, true)
        {
            _waitEvent = session.Factory.GetWaitObject(false);
            _success = false;
            _type = type;
        }

        public bool Success
        {
            get { return _success; }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Sync; }
        }

        public override string LogName
        {
            get { return LOGNAME; }
        }

        public byte[] ServerTime
        {
            get { return _servertime; }
            set { _servertime = value; }
        }

        /// <summary>
        /// Reading this property changes ServerTime. For every type but Sharing it is cleared, then
        /// Downloads and Sync reload it from the config, so each send, including a requeued retry,
        /// carries the config's current value.
        /// </summary>
        public override Message Message
        {
            get 
            { 
                // If a type other than Sharing has no case below, ServerTime stays null rather
                // than keeping a value from an earlier send.
                if (_type != ServerTimeType.Sharing)
                {
                    ServerTime = null;
                }
                switch (_type)
                {
                    case ServerTimeType.Downloads:
                        ServerTime = _usersession.Config.DownloadStart;
                        break;
                    case ServerTimeType.Sync:
                        ServerTime = _usersession.Config.SyncStart;
                        break;
                    case ServerTimeType.Sharing:
                        // Debug.Assert runs only in debug builds; in release builds the sharing
                        // stamp is sent as it stands.
                        Debug.Assert(ServerTime != null, "ServerTime for Sharing must be set before transmitting the message.");
                        break;
                }

                // The payload is the stamp wrapped as a TimeStamp followed by the type as an int,
                // so the server can tell which stamp is being committed.
                return (new Message(MessageCode.CommitServerTime, 
                    new ITransmittable[]{new TimeStamp(ServerTime, true), new IntWrapper((int)_type)})); 
            }
        }

        /// <summary>
        /// Any reply code other than ServerTimeCommitted, including unknown codes, goes through
        /// Error.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            if (msg.Code == MessageCode.ServerTimeCommitted)
            {
                return (ServerTimeCommitted(msg));
            }
            else
            {
                return (Error(msg));
            }
        }

        /// <summary>
        /// Wakes the waiter with Success false, then calls ReQueue so the same commit is attempted
        /// again; the Message getter reloads the Downloads or Sync stamp for that attempt.
        /// </summary>
        private bool Error(Message msg)
        {
            _success = false;
            Complete();
            ReQueue();
            return true;
        }

        /// <summary>
        /// Success is set before the type checks, so it reads true even when no local commit
        /// follows.
        /// </summary>
        private bool ServerTimeCommitted(Message msg)
        {
            _success = true;
            switch (_type)
            {
                case ServerTimeType.Downloads:
                    // On byte arrays, == compares references, so CommitDownloadTime runs only when
                    // ServerTime is the very array the DownloadStart property returns at this
                    // moment.
                    if (ServerTime == _usersession.Config.DownloadStart)
                    {
                        _usersession.LogEvent(this, "Commited download sync time " + BitConverter.ToString(ServerTime));
                        _usersession.Config.CommitDownloadTime();
                    }
                    break;
                case ServerTimeType.Sync:
                    // Same reference comparison as the Downloads case, against the SyncStart
                    // property.
                    if (ServerTime == _usersession.Config.SyncStart)
                    {
                        _usersession.LogEvent(this, "Commited sync time " + BitConverter.ToString(ServerTime));
                        _usersession.Config.CommitSyncTime();
                        // Of the three cases, only Sync also clears the synchronisation handler's
                        // ShouldCommitSyncTime flag.
                        _synchronisationHandler.ShouldCommitSyncTime = false;
                    }
                    break;
                case ServerTimeType.Sharing:
                    if (ServerTime == _usersession.Config.LastDownSyncShares)
                    {
                        _usersession.LogEvent(this, "Commited sharing sync time " + BitConverter.ToString(ServerTime));
                        _usersession.Config.LastDownSyncShares = ServerTime;
                    }
                    break;
                default:
                    break;
            }
            Complete();
            return true;
        }

        public void Complete()
        {
            _waitEvent.Set();
        }

        /// <summary>
        /// Same wait pattern as the other classes: bounded by TIMEOUT when asked, otherwise
        /// blocking until Complete.
        /// </summary>
        public void WaitForFinish(bool timeout)
        {
            if (timeout)
            {
                _timedout = !(_waitEvent.WaitOne(TIMEOUT, false));
            }
            else
            {
                _waitEvent.WaitOne();
            }
        }

        public bool TimedOut
        {
            get
            {
                return _timedout;
            }
        }

        /// <summary>
        /// Empty: an in-flight commit is not cancelled, and a pending ReQueue still runs on error.
        /// </summary>
        public void Abort()
        {
        }
    }

    /// <summary>
    /// Sends one SharedFile in a DeleteShare request. The reply lists the affected shares, and each
    /// one's state is copied onto its file's local metadata the same way AddNewShare does.
    /// </summary>
    public class DeleteShare : SyncObject, ICompletable
    {
        private const string LOGNAME = "DeleteShare";

        private SharedFile _share;
        private bool _success = false;
        private bool _timedout = false;
        private IWaitObject _waitEvent;

        public DeleteShare(IUserSession session, SharedFile share)
            : base(session)
        {
            _success = false;
            _waitEvent = session.Factory.GetWaitObject(false);
            _share = share;
        }

        public bool Success
        {
            get { return _success; }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Up; }
        }

        public override string DisplayName
        {
            get
            {
                return (GetResourceString("DeleteShare_DisplayName"));
            }
        }

        public override Message Message
        {
            get 
            {
                // The share record itself is the payload, sent as the only element of the array.
                return (new Message(MessageCode.DeleteShare, new ITransmittable[] { _share }));
            }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);

            // ShareDeleted and Error both end in Complete. Other codes return true without
            // signalling the waiter.
            switch (msg.Code)
            {
                case MessageCode.ShareDeleted:
                    return (ShareDeleted(msg));
                case MessageCode.Error:
                    return (Error(msg));
                default:
                    break;
            }
            return true;
        }

        /// <summary>
        /// Unlike ShareCreated, the reply has no header block: every Data entry is a SharedFile
        /// record. An empty reply still sets Success true.
        /// </summary>
        private bool ShareDeleted(Message msg)
        {
            foreach (byte[] data in msg.Data)
            {
                SharedFile share = new SharedFile(data);
                // share the file
                GardaliaFileData file = _usersession.MetadataHandler.LoadFileData(share.FileID);
                if (file != null)
                {
                    // A share that now carries a deletion date resets the file to id 0 and
                    // ShareType.None. One without a date keeps its id and type on the file.
                    if (share.DeletedDate == DateTime.MinValue)
                    {
                        file.ShareId = share.ShareID;
                        file.ShareType = share.ShareType;
                    }
                    else
                    {
                        file.ShareId = 0;
                        file.ShareType = ShareType.None;
                    }
                    _usersession.MetadataHandler.SaveFileData(file);
                    _usersession.MetadataHandler.ShowFileAsChanged(file);
                }
            }
            _success = true;
            Complete();
            return true;
        }

        /// <summary>
        /// Leaves every file's metadata untouched and reports Success false.
        /// </summary>
        private bool Error(Message msg)
        {
            _success = false;
            Complete();
            return true;
        }

        public void Complete()
        {
            _waitEvent.Set();
        }

        /// <summary>
        /// Bounded by TIMEOUT only when timeout is true; otherwise it waits for Complete with no
        /// limit.
        /// </summary>
        public void WaitForFinish(bool timeout)
        {
            if (timeout)
            {
                _timedout = !(_waitEvent.WaitOne(TIMEOUT, false));
            }
            else
            {
                _waitEvent.WaitOne();
            }
        }

        public bool TimedOut
        {
            get
            {
                return _timedout;
            }
        }

        public void Abort()
        {
        }

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }
    }

    /// <summary>
    /// Sends a Disconnect message and treats the connection closing as an ordinary outcome rather
    /// than a failure.
    /// </summary>
    public class DisconnectObject : SyncObject
    {
        private const string LOGNAME = "DisconnectObject";

        public DisconnectObject(IUserSession session)
            :base(session)
        {
        }

        public override Message Message
        {
            get { return (new Message(MessageCode.Disconnect)); }
        }

        /// <summary>
        /// A ConnectionTerminated failure is only logged as "Disconnected". Every other reason is
        /// passed to the base handler.
        /// </summary>
        public override void TransmissionFail(FailureReason reason, string message)
        {
            if (reason != FailureReason.ConnectionTerminated)
            {
                base.TransmissionFail(reason, message);
            }
            else
            {
                LogEvent("Disconnected");
            }
        }

        public override string LogName
        {
            get { return LOGNAME; }
        }
    }

    /// <summary>
    /// Fetches team-folder permission mappings from the server and hands them to the metadata
    /// handler. Its WaitForFinish handles a timeout differently once the request has been fetched
    /// for sending.
    /// </summary>
    public class DownSyncTeamFolderPermissions : SyncObject, ICompletable
    {
        private const string LOGNAME = "DownSyncTeamFolderPermissions";

        /// <summary>
        /// Built once in the constructor, so every read of Message returns the same instance.
        /// </summary>
        private Message _message;
        private IWaitObject _waitEvent;

        private bool _timedout = false;
        /// <summary>
        /// Set by the Message getter; WaitForFinish reads it to decide whether an expired wait
        /// should keep waiting.
        /// </summary>
        private bool _sent = false;

        private bool _abort = false;
        private volatile bool _aborted = false;

        public DownSyncTeamFolderPermissions(IUserSession session)
            : base(session)
        {
            _waitEvent = session.Factory.GetWaitObject(false);
            _message = new Message(MessageCode.GetTeamFolderPermissions);
        }

        /// <summary>
        /// Passed unchanged to SetTeamFolderPermissions together with the parsed mappings.
        /// </summary>
        public bool FromPresync { get; set; }


        public override Message Message
        {
            // Reading Message marks the request as sent, which changes how WaitForFinish treats a
            // timeout.
            get { _sent = true; return _message; }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Sync; }
        }

        public override bool TransmissionComplete(Message msg)
        {
            // Any code other than GetTeamFolderPermissions wakes the waiter without changing
            // permissions.
            switch (msg.Code)
            {
                case MessageCode.GetTeamFolderPermissions:
                    return (GetTeamFolderPermissions(msg));
                default:
                    Complete();
                    break;
            }

            return true;
        }

        /// <summary>
        /// Each Data block becomes one TeamFolderMapping; an empty reply passes an empty list to
        /// the metadata handler.
        /// </summary>
        private bool GetTeamFolderPermissions(Message msg)
        {
            List<TeamFolderMapping> mappings = new List<TeamFolderMapping>();
            foreach (byte[] data in msg.Data)
            {
                mappings.Add(new TeamFolderMapping(data));
            }
            _usersession.MetadataHandler.SetTeamFolderPermissions(mappings, FromPresync);
            Complete();
            return true;
        }

        /// <summary>
        /// A failed transmission only releases the waiter; stored permissions stay as they were.
        /// </summary>
        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            Complete();
        }

        /// <summary>
        /// A caller holding the object as ICompletable reaches the explicit implementation below,
        /// not this method.
        /// </summary>
        public void Abort()
        {
            _abort = true;
        }

        void ICompletable.Abort()
        {
            _aborted = true;
        }

        public void Complete()
        {
            _waitEvent.Set();
        }

        public void WaitForFinish(bool timeout)
        {
            if (timeout)
            {
                _timedout = !(_waitEvent.WaitOne(TIMEOUT, false));
            }
            else
            {
                _waitEvent.WaitOne();
            }
            // If the bounded wait expired after Message was read, the flag is cleared and the
            // method waits again with no limit. As a result, TimedOut can come back true only when
            // the request was never fetched for sending.
            if (_timedout && _sent)
            {
                _timedout = false;
                _waitEvent.WaitOne();
            }
        }

        public bool TimedOut
        {
            get
            {
                return _timedout;
            }
        }

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }
    }


    /// <summary>
    /// Requests account settings and keeps the AccountSettings and DeviceCount parsed from the
    /// reply.
    /// </summary>
    public class GetAccountSettings : SyncObject, ICompletable
    {
        private const string LOGNAME = "AccountSettings";

        private IWaitObject _waitEvent;
        private bool _success = false;
        private bool _timedout = false;
        private int _failedcount;
        private AccountSettings _accountSettings = null;
        private DeviceCount _deviceCount = null;

        public GetAccountSettings(IUserSession session)
            : base(session)
        {
            _success = false;
            _waitEvent = session.Factory.GetWaitObject(false);
        }



        public bool Success
        {
            get { return _success; }
        }

        public int FailedCount
        {
            get { return _failedcount; }
        }

        public AccountSettings AccountSettings
        {
            get { return _accountSettings; }
        }

        public DeviceCount DeviceCount
        {
            get { return _deviceCount; }
        }


        public override bool CanRequeue
        {
            get { return false; }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Up; }
        }

        public override string DisplayName
        {
            // Returns null, where the share and address-book classes return a resource string.
            get { return null; }
        }

        public override Message Message
        {
            get
            {
                return (new Message(MessageCode.GetAccountSettings));
            }
        }


        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);

            switch (msg.Code)
            {
                // Success and AccountSettings replies are parsed the same way.
                case MessageCode.Success:
                case MessageCode.AccountSettings:
                    return (RetrieveSettings(msg));
                case MessageCode.Error:
                    return (Error(msg));
                default:
                    break;
            }
            return true;
        }
        /// <summary>
        /// Failure releases the waiter with Success false; AccountSettings and DeviceCount stay
        /// null.
        /// </summary>
        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            _success = false;
            Complete();
        }
        /// <summary>
        /// AccountSettings is built from Data[0] and DeviceCount from Data[2]; Data[1] is not read.
        /// </summary>
        private bool RetrieveSettings(Message msg)
        {
            _accountSettings = new AccountSettings(msg.Data[0]);
            _deviceCount = new DeviceCount(msg.Data[2]);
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

        public void Complete()
        {
            _waitEvent.Set();
        }

        public void WaitForFinish(bool timeout)
        {
            if (timeout)
            {
                _timedout = !(_waitEvent.WaitOne(TIMEOUT, false));
            }
            else
            {
                _waitEvent.WaitOne();
            }
        }

        public bool TimedOut
        {
            get
            {
                return _timedout;
            }
        }

        public void Abort()
        {
        }

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }
    }

    /// <summary>
    /// Fetches account usage figures. Unlike the other classes, it waits on a ManualResetEvent it
    /// creates itself instead of a factory wait object.
    /// </summary>
    public class GetAccountUsage : SyncObject, ICompletable
    {
        private const string LOGNAME = "GetAccountUsage";
        /// <summary>
        /// Created once at field initialisation and returned on every read of Message.
        /// </summary>
        private Message _message = new Message(MessageCode.GetAccountUsage);
        private bool _success = false;
        private bool _timedout = false;
        private AccountUsage _usage;

        /// <summary>
        /// A ManualResetEvent stays signalled after Set, so a WaitForFinish call made after the
        /// reply has arrived returns at once.
        /// </summary>
        private System.Threading.ManualResetEvent _waitEvent;

        public GetAccountUsage(IUserSession session)
            : base(session)
        {
            _success = false;
            _waitEvent = new System.Threading.ManualResetEvent(false);
        }

        public AccountUsage Usage
        {
            get { return _usage; }
            private set { _usage = value; }
        }

        public bool Success
        {
            get { return _success; }
        }



        public override bool CanRequeue
        {
            get { return false; }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Down; }
        }

        public override string DisplayName
        {
            get { return string.Empty; }
        }

        public override Message Message
        {
            get { return _message; }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            // Only AccountUsageLimitsResponse counts as success. Every path calls Complete, so the
            // waiter is released whatever the code.
            switch (msg.Code)
            {
                case MessageCode.AccountUsageLimitsResponse:
                    _success = true;
                    // Usage is parsed from the first data block only.
                    Usage = new AccountUsage(msg.Data[0]);
                    Complete();
                    return true;
                default:
                    _success = false;
                    Complete();
                    break;
            }
            return true;
        }

        /// <summary>
        /// Failure leaves Usage null and Success false, then releases the waiter.
        /// </summary>
        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            _success = false;
            Complete();
        }

        public void Complete()
        {
            _waitEvent.Set();
        }

        public void WaitForFinish(bool timeout)
        {
            if (timeout)
            {
                _timedout = !(_waitEvent.WaitOne(TIMEOUT, false));
            }
            else
            {
                _waitEvent.WaitOne();
            }
        }

        public bool TimedOut
        {
            get
            {
                return _timedout;
            }
        }

        public void Abort()
        {
        }

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }
    }

    /// <summary>
    /// Downloads the address book and keeps both the full entries and a parallel array of their
    /// e-mail addresses.
    /// </summary>
    public class GetAddressBook : SyncObject, ICompletable
    {
        private const string LOGNAME = "GetAddressBook";

        /// <summary>
        /// Created once with the object and only appended to, so entries accumulate if more than
        /// one AddressBook reply is handled.
        /// </summary>
        private List<AddressBookEntry> _entries = new List<AddressBookEntry>();
        /// <summary>
        /// Parallel to the entries added by the latest reply: _addresses[i] is the EmailAddress of
        /// that reply's i-th block.
        /// </summary>
        private string[] _addresses;
        private bool _success = false;
        private bool _timedout = false;
        private IWaitObject _waitEvent;

        public GetAddressBook(IUserSession session)
            : base(session)
        {
            _waitEvent = session.Factory.GetWaitObject(false);
        }

        public List<AddressBookEntry> Entries
        {
            get { return _entries; }
        }

        public string[] Addresses
        {
            get { return _addresses; }
        }

        public bool Success
        {
            get { return _success; }
        }



        public override SyncDirection Direction
        {
            get { return SyncDirection.Up; }
        }

        public override string DisplayName
        {
            get { return (GetResourceString("GetAddresBook_DisplayName")); }
        }


        public override Message Message
        {
            get
            {
                return (new Message(MessageCode.GetAddressBook));
            }
        }


        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            switch (msg.Code)
            {
                case MessageCode.AddressBook:
                    return (AddressBook(msg));
                case MessageCode.Error:
                    return (Error(msg));
                default:
                    break;
            }
            return true;
        }
        private bool AddressBook(Message msg)
        {
            // Sized from the number of data blocks, one per entry; an empty reply gives an empty
            // array and Success true.
            _addresses = new string[msg.Data.Length];
            int i = 0;

            foreach (byte[] data in msg.Data)
            {
                AddressBookEntry entry = new AddressBookEntry(data);
                _entries.Add(entry);
                _addresses[i++] = entry.EmailAddress;
            }

            _success = true;

            Complete();
            return true;
        }

        private bool Error(Message msg)
        {
            // After an error, Addresses reads null while Entries keeps whatever it already held.
            _addresses = null;
            _success = false;
            Complete();
            return true;
        }

        public void Complete()
        {
            _waitEvent.Set();
        }

        public void WaitForFinish(bool timeout)
        {
            if (timeout)
            {
                _timedout = !(_waitEvent.WaitOne(TIMEOUT, false));
            }
            else
            {
                _waitEvent.WaitOne();
            }
        }

        public bool TimedOut
        {
            get
            {
                return _timedout;
            }
        }

        public void Abort()
        {
        }

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }
    }

    /// <summary>
    /// Fetches the list of backup exclusion rules from the server.
    /// </summary>
    public class GetBackupExclusions : SyncObject, ICompletable
    {
        private const string LOGNAME = "GetBackupExclusions";

        private bool _success = false;
        private bool _timedout = false;
        /// <summary>
        /// Null until a successful reply. A reply with no blocks yields an empty list, so callers
        /// can tell "nothing received" from "no exclusions".
        /// </summary>
        private List<BackupExclusion> _exclusions;

        private IWaitObject _waitEvent;

        public GetBackupExclusions(IUserSession usersession)
            : base(usersession)
        {
            _success = false;
            _waitEvent = usersession.Factory.GetWaitObject(false);
        }



        public bool Success
        {
            get { return _success; }
        }

        public List<BackupExclusion> Exclusions
        {
            get { return _exclusions; }
            private set { _exclusions = value; }
        }



        public override SyncDirection Direction
        {
            get { return SyncDirection.Sync; }
        }

        public override Message Message
        {
            get
            {
                return (new Message(MessageCode.GetBackupExclusions));
            }
        }


        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            // Any reply code other than GetBackupExclusions is handled as an error, so the waiter
            // is released in every case.
            switch (msg.Code)
            {
                case MessageCode.GetBackupExclusions:
                    return (BackupExclusions(msg));
                default:
                    return (Error(msg));
            }
        }

        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            _success = false;
            Complete();
        }

        /// <summary>
        /// Builds a new list each time, replacing any earlier result; each Data block becomes one
        /// BackupExclusion.
        /// </summary>
        private bool BackupExclusions(Message msg)
        {
            Exclusions = new List<BackupExclusion>();
            foreach (byte[] data in msg.Data)
            {
                Exclusions.Add(new BackupExclusion(data));
            }

            _success = true;
            Complete();
            return true;
        }

        /// <summary>
        /// Leaves Exclusions as it was, which is null when no successful reply has been handled.
        /// </summary>
        private bool Error(Message msg)
        {
            _success = false;
            Complete();
            return true;
        }

        public void Complete()
        {
            _waitEvent.Set();
        }

        /// <summary>
        /// Same bounded-or-unbounded wait as the other classes; TimedOut reflects only the last
        /// bounded wait.
        /// </summary>
        public void WaitForFinish(bool timeout)
        {
            if (timeout)
            {
                _timedout = !(_waitEvent.WaitOne(TIMEOUT, false));
            }
            else
            {
                _waitEvent.WaitOne();
            }
        }

        public bool TimedOut
        {
            get
            {
                return _timedout;
            }
        }

        public void Abort()
        {
        }

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }
    }
}
