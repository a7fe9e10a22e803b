using System;
using System.Collections.Generic;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Enumerations;
using Gardalia.Exceptions;
using Gardalia.SocketClient;
#if !MONO && !ANDROID
using System.Data.SQLite;
#endif

namespace Gardalia.Synchronisation
{
    public class IntegrityCheckStream : SyncObject, ICompletable
    {
        const string LOGNAME = "IntegrityCheck";

        readonly IWaitObject _event;

        Message _message;
        readonly IWaitObject _waitEvent;
        bool _success;
        bool _checksuccess;
        bool _timedout;

        readonly IIntegrityCheckHandler _integrityHandler;


        public IntegrityCheckStream(IUserSession session)
            : base(session)
        {
            _waitEvent = session.Factory.GetWaitObject(false);
            _event = session.Factory.GetWaitObject(false);
            _message = new Message(MessageCode.GetServerTime, new IntWrapper(4));

            _integrityHandler = session.MetadataHandler.GetIntegrityHandler(false);
            _integrityHandler.OnUpdateProgress += UpdateProgress;
            _integrityHandler.OnLogEvent += LogEvent;
            _integrityHandler.OnGetFileDetails += GetFileDetails;
            _integrityHandler.OnTransmitUpdate += TransmitUpdate;
            _integrityHandler.OnSetUnknownProgress += SetUnknownProgress;
            _integrityHandler.OnUpdateStatus += UpdateStatus;
            _integrityHandler.OnGetResourceString += GetResourceString;
        }

        public event UpdateStatusDelegate OnUpdateStatus;
        public event UpdateProgressDelegate OnUpdateProgress;
        public event Action<bool> OnSetUnknownProgress;
        public event Action ShowError;

        public override bool CanRequeue
        {
            get { return false; }
        }

        public IWaitObject Event
        {
            get { return _event; }
        }

        public List<IntegrityFix> Fixes
        {
            get { return _integrityHandler.Fixes; }
        }

        public List<string> LostFiles
        {
            get { return _integrityHandler.LostFiles; }
        }

        public bool IntegrityCheckSuccess
        {
            get { return _checksuccess && !Aborted; }
        }

        public override Message Message
        {
            get { return _message; }
        }

        public override string DisplayName
        {
            get { return GetResourceString("IntegrityCheck_DisplayName"); }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Down; }
        }

        public override bool TransmissionComplete(Message msg)
        {
            try
            {
                base.TransmissionComplete(msg);
                switch (msg.Code)
                {
                    case MessageCode.ServerTime:
                        return ServerTime(msg);
                    case MessageCode.GetTeamFolderPermissions:
                        return TeamFolderPermissions(msg);
                    case MessageCode.TransferServer:
                        return TransferServer(msg);
                    case MessageCode.PreSyncCount:
                        return PreSyncCount(msg);
                    case MessageCode.GetBriefcaseRoot:
                        _usersession.MetadataHandler.SetBriefcaseRootId(new StringWrapper(msg.Data[0]).Value);
                        _message = new Message(MessageCode.GetTransferServer);
                        return true;
                    case MessageCode.VerifyDataIds:
                        List<long> serverIds = new List<long>();
                        foreach(byte[] datum in msg.Data)
                        {
                            LongWrapper serverId = new LongWrapper(datum);
                            serverIds.Add(serverId.Value);
                        }

                        List<KeyValuePair<GardaliaFileData, long>> invalidFileData = _integrityHandler.SetInvalidDataIds(serverIds);
                        foreach(KeyValuePair<GardaliaFileData, long> invalidItem in invalidFileData)
                        {
                            DataTransfer.ReuploadDataObject reuploadObject = new DataTransfer.ReuploadDataObject(_usersession, invalidItem.Key, invalidItem.Value);
                            QueueTransfer(reuploadObject);
                        }
                        return true;
                    case MessageCode.InvalidRequest:
                        return true;
                }
            }
            catch (Exception e)
            {
                LogEvent("Unknown error performing IntegrityCheck\r\n{0}", e.ToString());
            }
            finally
            {
                if (msg.Code != MessageCode.ServerTime)
                    _event.Set();
            }

            return true;
        }

        public void StartIntegrityCheck()
        {
            try
            {
                UpdateStatus(GetResourceString("IntegrityCheck_LocalData"));
                _integrityHandler.StartIntegrityCheck();
                _checksuccess = !Aborted;
                UpdateStatus(GetResourceString("IntegrityCheck_ServerDetails"));
            }
            catch(Exception ex)
            {
                _checksuccess = false;
                _usersession.LogEvent(this, ex.ToString());
                if (ShowError != null)
                    ShowError();
            }
        }

        bool PreSyncCount(Message msg)
        {
            long total = new LongWrapper(msg.Data[0]).Value;

            try
            {
                _integrityHandler.PrepareServerItems((Int32)total);
                ThrottledStreamWrapper[] downstreams = SendAdditionalData(new Message(MessageCode.GetPreSyncStream), ReadMode.Read);
                byte[] sizebuf = new byte[2];
                while (!Aborted)
                {
                    int downloaded = downstreams[0].Read(sizebuf, 0, 2);
                    if (downloaded == 0)
                        break;
                    if (downloaded != 2)
                    {
                        // try 3 byte read to get rid of partial byte
                        downloaded = downstreams[0].Read(sizebuf, 1, 1);
                        if (downloaded == 0)
                            break;
                    }

                    byte[] itembuffer = new byte[BitConverter.ToInt16(sizebuf, 0)];
                    downloaded = downstreams[0].Read(itembuffer, 0, itembuffer.Length);
                    while (downloaded < itembuffer.Length)
                    {
                        int extra = downstreams[0].Read(itembuffer, downloaded, itembuffer.Length - downloaded);
                        if (extra == 0)
                            break;
                        downloaded += extra;
                    }

                    if (downloaded != itembuffer.Length)
                        break;

                    File file = new File(itembuffer);
                    _integrityHandler.AddFileId(new FileId
                    {
                        Id = file.Id,
                        Name = file.Name,
                        ParentId = file.ParentId,
                        Type  = file.Type
                    }, file.Uploaded, file.RootId);
                }
            }
            finally
            {
                UpdateConnectionDetails(_usersession.Config.ServerAddress, _usersession.Config.ServerPort);
            }
            _message = new Message(MessageCode.GetServerTime, new IntWrapper(4));
            return false;
        }

        bool TransferServer(Message msg)
        {
            _message = new Message(MessageCode.GetPreSyncCount);
            TransferServer transfer = new TransferServer(msg.Data[0]);
            UpdateConnectionDetails(transfer.Server, transfer.Port);
            return false;
        }

        bool ServerTime(Message msg)
        {
            _success = true;
            if (_integrityHandler.Initialised)
            {
                _checksuccess = false;
                _integrityHandler.PerformIntegrityCheck();
                _checksuccess = !Aborted;

                if (_checksuccess)
                {
                    List<long> uploadedIds = _integrityHandler.GetUploadedDataIds();
                    if (uploadedIds != null && uploadedIds.Count > 0)
                    {
                        ITransmittable[] ids = new ITransmittable[uploadedIds.Count];
                        int i = 0;
                        uploadedIds.ForEach(l => ids[i++] = new LongWrapper(l));
                        _message = new Message(MessageCode.VerifyDataIds, ids);
                    }
                    else
                        _message = new Message(MessageCode.VerifyDataIds);
                    return false;
                }
                return true;

            }

            TimeStamp timestamp = new TimeStamp(msg.Data[0]);
            _usersession.Config.IntegritySyncTime = timestamp.Index;
            _usersession.Config.SyncStart = timestamp.Index;
            _usersession.Config.DeleteLastSyncTime();
            _usersession.Config.DeletePreSyncTime();
            _message = new Message(MessageCode.GetTeamFolderPermissions);
            return false;
        }

        bool TeamFolderPermissions(Message msg)
        {
            List<TeamFolderMapping> permissions = new List<TeamFolderMapping>();
            foreach (byte[] datum in msg.Data)
                permissions.Add(new TeamFolderMapping(datum));
            _message = new Message(MessageCode.GetBriefcaseRoot);
            _integrityHandler.SetTeamFolderPermissions(permissions);
            return false;
        }

        void SetUnknownProgress(bool enable)
        {
            if(OnSetUnknownProgress != null)
                OnSetUnknownProgress(enable);
        }

        void UpdateProgress(int percent)
        {
            if (OnUpdateProgress != null)
                OnUpdateProgress(percent);
        }

        void UpdateStatus(string status)
        {
            if (OnUpdateStatus != null)
                OnUpdateStatus(status);
        }

        string GetResourceString(string resoueceKey)
        {
            return _usersession != null ? _usersession.GetResourceString(resoueceKey) : string.Empty;
        }

        void TransmitUpdate(string fileid, string path, ChangeType updateType, FileType fileType, bool downSync, bool forceUpdate)
        {
            switch (updateType)
            {
                case ChangeType.Create:
                    if (downSync && fileType == FileType.File)
                        Transmit(new SyncItem(new DownSync.DownSyncFileCreateObject(_usersession, new FileId(fileid, false))));
                    else if (downSync)
                        Transmit(new SyncItem(new DownSync.DownSyncFolderCreateObject(_usersession, new FileId(fileid, false))));
                    else if (fileType == FileType.File)
                        Transmit(new SyncItem(new LiveSync.FileCreateObject(_usersession, fileid)));
                    else
                        Transmit(new SyncItem(new LiveSync.FolderCreateObject(_usersession, fileid)));
                    break;
                case ChangeType.Delete:
                    if (downSync && fileType == FileType.File)
                        Transmit(new SyncItem(new DownSync.DownSyncFileDeleteObject(_usersession, new FileId(fileid, false))));
                    else if (downSync)
                        Transmit(new SyncItem(new DownSync.DownSyncFolderDeleteObject(_usersession, new FileId(fileid, false))));
                    else if (fileType == FileType.File)
                        Transmit(new SyncItem(new LiveSync.FileDeleteObject(_usersession, fileid)));
                    else
                        Transmit(new SyncItem(new LiveSync.FolderDeleteObject(_usersession, fileid)));
                    break;
                case ChangeType.Update:
                    if (downSync && fileType == FileType.File)
                        Transmit(new SyncItem(new DownSync.DownSyncFileUpdateObject(_usersession, new FileId(fileid, false), forceUpdate)));
                    else if (downSync)
                        Transmit(new SyncItem(new DownSync.DownSyncFolderUpdateObject(_usersession, new FileId(fileid, false), forceUpdate)));
                    else if (fileType == FileType.File)
                        Transmit(new SyncItem(new LiveSync.UpdateFileObject(_usersession, fileid)));
                    else
                        Transmit(new SyncItem(new LiveSync.UpdateFolderObject(_usersession, fileid)));
                    break;
                case ChangeType.Duplicate:
                    Transmit(new SyncItem(new LiveSync.FileDuplicateObject(_usersession, fileid, path)));
                    break;
                case ChangeType.Contents:
                    Transmit(new SyncItem(new LiveSync.FileContentsChangeObject(_usersession, fileid, path)));
                    break;
                default:
                    throw new Exception(string.Format("ChangeType of {0} is not implemented", updateType));
            }
        }

        File GetFileDetails(string id)
        {
            Message result = GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(id, false)));
            if(result == null)
                throw new IntegrityCheckFailedException();

            if(result.Code == MessageCode.FileNotFound || result.Data.Length == 0)
                return null;

            return new File(result.Data[0]);
        }

        public void Complete()
        {
            _waitEvent.Set();
        }

        public bool Aborted
        {
            get { return _integrityHandler.Aborted; }
        }

        public bool Success
        {
            get { return _success; }
        }

        public void WaitForFinish(bool timeout)
        {
            if (timeout)
                _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            else
                _waitEvent.WaitOne();
        }

        public bool TimedOut
        {
            get { return _timedout; }
        }

        public void Reset(bool connectionTest)
        {
            _waitEvent.Reset();
            _success = false;
            _checksuccess = false;
            _message = connectionTest ? new Message(MessageCode.GetServerTime, new IntWrapper(4)) : new Message(MessageCode.GetTransferServer);
        }

        public void Abort()
        {
            _integrityHandler.Abort();
        }

        public override string LogName
        {
            get { return LOGNAME; }
        }
    }
}
