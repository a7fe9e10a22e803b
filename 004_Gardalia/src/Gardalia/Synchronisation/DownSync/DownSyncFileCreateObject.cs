/*
 * Drives one server item down to the client. It asks the server for the item's details and then
 * creates the file or folder locally, hands the work to an update or delete object, undeletes it
 * on the server, or records a conflict. `Message` supplies the next request and
 * `TransmissionComplete` routes each reply by its code. `_state` and `_message` together say which
 * request is outstanding, and the reply handlers read and rewrite both. `_file` is filled by
 * `FileDetails`, so the later handlers that read it depend on that reply having come first.
 * Handlers return false only on paths that neither requeued nor handed off work, mostly after
 * setting `_message` to the next request or to null.
 */
using Gardalia.Interfaces;
using Gardalia.Objects;
using System;

namespace Gardalia.Synchronisation.DownSync
{
  public class DownSyncFileCreateObject : SyncObject
  {
    private const string LOGNAME = "DownSyncFileCreateObject";
    /// <summary>
    /// Next request to send. Null makes the `Message` getter rebuild a plain GetFileDetails for
    /// `_fileid` and reset `_state` to Normal.
    /// </summary>
    private Message _message;
    /// <summary>
    /// Server id this object was created for. Every fresh GetFileDetails request is rebuilt from
    /// it.
    /// </summary>
    private string _fileid;
    /// <summary>
    /// Server copy parsed from the first FileDetails reply. `FileNotFound` and
    /// `ProcessExistingDetails` read its name, parent and type.
    /// </summary>
    private Gardalia.Objects.File _file;
    /// <summary>
    /// Tells `FileDetails`, `FileNotFound`, `FileDetailsUpdated` and `InvalidParent` which request
    /// the incoming reply answers.
    /// </summary>
    private RequestState _state;
    /// <summary>
    /// Set only once root permission is known to be other than None, so `DisplayName` stays null
    /// until then.
    /// </summary>
    internal string _displayname;
    /// <summary>
    /// Selects the undelete paths in `FileDetails`. Cleared once `ProcessCheckParent` has settled
    /// the parent.
    /// </summary>
    private bool _forceundelete;
    /// <summary>
    /// Ensures the integrity-check notification is shown at most once for this object, however many
    /// times it retries.
    /// </summary>
    private bool _notified;
    /// <summary>
    /// Folder id that `InvalidParent` asks to be created when a parent update is rejected.
    /// </summary>
    private string _oldparentid = (string) null;
    /// <summary>
    /// Stays ReadWrite until `FileDetails` reads the real permission for the item's root.
    /// </summary>
    private TeamFolderPermissions _rootPermission = TeamFolderPermissions.ReadWrite;

    public override string DisplayName
    {
      get
      {
        // Returns null until the details are retrieved, so there is nothing to format before the
        // name is known.
        return this._displayname == null ? (string) null : string.Format(this.GetResourceString("Sync_CreatingFile"), (object) this._displayname);
      }
    }

    public override Message Message
    {
      get
      {
        // Lazy rebuild: a handler that nulled `_message` gets a fresh GetFileDetails here, and the
        // state goes back to Normal so that reply is treated as a first lookup.
        if (this._message == null)
        {
          this._state = RequestState.Normal;
          this._message = new Message(MessageCode.GetFileDetails, new ITransmittable[1]
          {
            (ITransmittable) new FileId(this._fileid, this.IsBackup)
          });
        }
        this.LogEvent("Sending {0}", (object) this._message.Code);
        return this._message;
      }
    }

    public override SyncDirection Direction
    {
      get
      {
        return SyncDirection.Down;
      }
    }

    /// <summary>
    /// Uses the caller's `FileId` as the first request as given; later rebuilds use `_fileid` with
    /// `IsBackup` instead.
    /// </summary>
    public DownSyncFileCreateObject(IUserSession session, FileId fileid, bool forceUndelete)
      : base(session, fileid.Id)
    {
      this._fileid = fileid.Id;
      this._message = new Message(MessageCode.GetFileDetails, new ITransmittable[1]
      {
        (ITransmittable) fileid
      });
      this._state = RequestState.Normal;
      this._forceundelete = forceUndelete;
    }

    /// <summary>
    /// Same as the other constructor but leaves `_forceundelete` false, so the plain create path is
    /// taken.
    /// </summary>
    public DownSyncFileCreateObject(IUserSession session, FileId fileid)
      : base(session, fileid.Id)
    {
      this._fileid = fileid.Id;
      this._message = new Message(MessageCode.GetFileDetails, new ITransmittable[1]
      {
        (ITransmittable) fileid
      });
      this._state = RequestState.Normal;
    }

    public override bool TransmissionComplete(Message msg)
    {
      // The base class sees every reply before the code-specific handling below.
      base.TransmissionComplete(msg);
      switch (msg.Code)
      {
        // Nulling the message restarts with a plain GetFileDetails on the next send.
        case MessageCode.CannotUndeleteFile:
          this._message = (Message) null;
          this.ReQueue();
          return true;
        case MessageCode.FileChanged:
          return this.FileChanged();
        case MessageCode.FileDetails:
          return this.FileDetails(msg);
        case MessageCode.FileDetailsUpdated:
          return this.FileDetailsUpdated(msg);
        case MessageCode.FileExists:
          return this.FileExists();
        case MessageCode.FileNotFound:
          return this.FileNotFound();
        case MessageCode.InvalidParent:
          return this.InvalidParent();
        // Any reply code not listed is logged and the object is retried unchanged.
        default:
          this.LogEvent(msg);
          this.ReQueue();
          return true;
      }
    }

    public override void TransmissionFail(FailureReason reason, string message)
    {
      // Dropping the message and state means the retry starts over with a fresh details request
      // rather than repeating a half-finished step.
      this._state = RequestState.Normal;
      this._message = (Message) null;
      base.TransmissionFail(reason, message);
    }

    private bool FileExists()
    {
      this.LogEvent("Another file exists where we are tryng to move the item to", new object[0]);
      // The request is rebuilt from scratch on the retry, since the target location may be free by
      // then.
      this._message = (Message) null;
      this.ReQueue();
      return true;
    }

    private bool InvalidParent()
    {
      // Acts only when the rejected request was a parent update; in any other state the reply is
      // ignored and true returned.
      if (this._state == RequestState.UpdateParent)
      {
        this.LogEvent("Unable to update parent as its invalid", new object[0]);
        this._message = new Message(MessageCode.GetFileDetails, new ITransmittable[1]
        {
          (ITransmittable) new FileId(this._fileid, this.IsBackup)
        });
        // Puts itself back at priority if it is not already there, so it runs again soon after the
        // parent folder is created.
        if (!this.PriorityQueued)
          this.ReQueuePriority();
        else
          this.ReQueue();
        // Queues creation of the old parent so the retried request finds a valid parent.
        this.Transmit((SyncObject) new SyncItem((SyncObject) new DownSyncFolderCreateObject(this._usersession, new FileId(this._oldparentid, this.IsBackup))), true);
      }
      return true;
    }

    /// <summary>
    /// Resolves a force-undelete whose reply is in `msg`. If the server item is live, it only
    /// reconciles row versions. If it is deleted, it checks the item's name slot under its parent
    /// for a live clash and then undeletes the item on the server. Returning false leaves
    /// `_message` null, so the next send is a plain details request.
    /// </summary>
    private bool ProcessCheckParent(Message msg)
    {
      Gardalia.Objects.File file1 = new Gardalia.Objects.File(msg.Data[0]);
      // A DeletedDate of DateTime.MinValue marks a live server item.
      if (file1.DeletedDate == DateTime.MinValue)
      {
        this.LogEvent("Server item not deleted, creating as normal", new object[0]);
        GardaliaFileData gardaliaFileData = this._usersession.MetadataHandler.LoadFileData(file1.Id);
        if (gardaliaFileData != null && gardaliaFileData.Deleted)
        {
          this.LogEvent("The item is local but marked as deleted, checking row version", new object[0]);
          // Matching row versions mean the server has not changed since the local delete, so the
          // server row is touched to give it a new version that a later update can act on.
          if (GardaliaFileData.RowVersionsMatch(gardaliaFileData.RowVersion, file1.RowVersion))
          {
            this.LogEvent("Row versions match, updating version on server", new object[0]);
            // A new UpdateTime forces the server to treat the row as modified.
            file1.UpdateTime = DateTime.Now;
            Message additionalData = this.GetAdditionalData(new Message(MessageCode.ForceFileUpdate, new ITransmittable[1]
            {
              (ITransmittable) file1
            }));
            if (additionalData == null || additionalData.Code != MessageCode.FileDetailsUpdated)
            {
              this.LogEvent("Error updating server, requeuing", new object[0]);
              this._message = (Message) null;
              this.ReQueue();
              return true;
            }
            this.LogEvent("Server row changed, DownSyncFileUpdate will undelete", new object[0]);
          }
          else
            this.LogEvent("Row versions do not match, DownSyncFileUpdate will undelete", new object[0]);
        }
        // Clearing the flag makes the next FileDetails reply take the normal create path.
        this._forceundelete = false;
        this._message = (Message) null;
        return false;
      }
      // Asks for everything at the same parent and name to see whether the name slot is taken.
      Message additionalData1 = this.GetAdditionalData(new Message(MessageCode.GetFileDetails, new ITransmittable[1]
      {
        (ITransmittable) new FileId(file1.ParentId, file1.Name, file1.Backup)
      }));
      if (additionalData1 == null || additionalData1.Code != MessageCode.FileDetails)
      {
        this.LogEvent("Error get response from server", new object[0]);
        this._message = (Message) null;
        this.ReQueue();
        return true;
      }
      Gardalia.Objects.File[] files = new Gardalia.Objects.File[additionalData1.Data.Length];
      int index = 0;
      foreach (byte[] source in additionalData1.Data)
        files[index++] = new Gardalia.Objects.File(source);
      Gardalia.Objects.File file2 = (Gardalia.Objects.File) null;
      foreach (Gardalia.Objects.File file3 in files)
      {
        // Only a live item with a different id counts as a clash; if several qualify, the last one
        // in the reply wins.
        if (file3.DeletedDate == DateTime.MinValue && file3.Id != file1.Id)
          file2 = file3;
      }
      if (file2 != null)
      {
        this.LogEvent("An item is already live on the server at this location", new object[0]);
        GardaliaFileData gardaliaFileData = this._usersession.MetadataHandler.LoadFileData(file2.Id);
        // Unknown locally: the clashing item is queued for creation, and this object retries after
        // it.
        if (gardaliaFileData == null)
        {
          this.LogEvent("Clash item was null, queuing create", new object[0]);
          if (file2.Type == FileType.File)
            this.Transmit((SyncObject) new SyncItem((SyncObject) new DownSyncFileCreateObject(this._usersession, new FileId(file2.Id, file2.Backup))));
          else
            this.Transmit((SyncObject) new SyncItem((SyncObject) new DownSyncFolderCreateObject(this._usersession, new FileId(file2.Id, file2.Backup))));
          if (this.PriorityQueued)
            this.ReQueue();
          else
            this.ReQueuePriority();
          return true;
        }
        // A local delete of the clash item is still pending upload, so wait for it.
        if (gardaliaFileData.Deleted)
        {
          this.LogEvent("Clash item is deleted, waiting for delete to go up to server", new object[0]);
          this.ReQueue();
          return true;
        }
        // The local copy is stale or edited, so it is brought up to date first. This branch does
        // not return and goes on to undelete below.
        if (gardaliaFileData.HasChanged || !GardaliaFileData.RowVersionsMatch(gardaliaFileData.RowVersion, file2.RowVersion))
        {
          this.LogEvent("Local item is not sync, updating first", new object[0]);
          // The clash item's own type decides between the file and folder update objects.
          if (file2.Type == FileType.File)
            this.Transmit((SyncObject) new SyncItem((SyncObject) new DownSyncFileUpdateObject(this._usersession, new FileId(file2.Id, file2.Backup))), true);
          else
            this.Transmit((SyncObject) new SyncItem((SyncObject) new DownSyncFolderUpdateObject(this._usersession, new FileId(file2.Id, file2.Backup))), true);
        }
        else
        {
          // Local and server copies agree yet both occupy the slot, so the user must resolve it as
          // a DeleteLocationClash.
          this.LogEvent("queuing conflict", new object[0]);
          this.AddConflict(new ConflictFile(gardaliaFileData), new ConflictFile(file1, gardaliaFileData.Path), ConflictType.DeleteLocationClash, gardaliaFileData.ChangeLog);
          this.ReQueue();
          return true;
        }
      }
      // Clearing DeletedDate and sending UpdateFileDetails is how the server item is undeleted.
      file1.DeletedDate = DateTime.MinValue;
      Message additionalData2 = this.GetAdditionalData(new Message(MessageCode.UpdateFileDetails, new ITransmittable[1]
      {
        (ITransmittable) file1
      }));
      // ParentNotFound is handled by `ParentNotFound(file1)` and then treated as done. Any other
      // non-success reply requeues.
      if (additionalData2 != null && additionalData2.Code == MessageCode.ParentNotFound)
        this.ParentNotFound(file1);
      else if (additionalData2 == null || additionalData2.Code != MessageCode.FileDetailsUpdated)
      {
        this.LogEvent("Error undeleting parent", new object[0]);
        this._message = (Message) null;
        this.ReQueue();
        return true;
      }
      this.LogEvent("Folder undeleted", new object[0]);
      this._forceundelete = false;
      this._message = (Message) null;
      return false;
    }

    /// <summary>
    /// Main handler for a FileDetails reply. Depending on local metadata it morphs into a delete or
    /// update object, waits for a parent, switches to inspecting a same-named local item, or
    /// creates the item on disk and may queue its download.
    /// </summary>
    private bool FileDetails(Message msg)
    {
      if (this._state == RequestState.GetExistingDetails)
        return this.ProcessExistingDetails(msg);
      // For a force-undelete reply to GetFileDetailsForceUndelete, the extra entries are
      // reconciled first and then the normal path continues. Any other force-undelete reply goes
      // to the parent check.
      if (this._forceundelete && this._message.Code == MessageCode.GetFileDetailsForceUndelete)
        this.ProcessForceUndelete(msg);
      else if (this._forceundelete)
        return this.ProcessCheckParent(msg);
      this.LogEvent("Data count: {0}", (object) msg.Data.Length);
      this._file = new Gardalia.Objects.File(msg.Data[0]);
      this.LogEvent("_file == null ? {0}", (object) (this._file == null));
      // With no permission on the item's root, no display name is set and `DetailsRetrieved` is
      // not called, but processing continues.
      this._rootPermission = this._usersession.MetadataHandler.GetPermissionForRootId(this._file.RootId);
      if (this._rootPermission != TeamFolderPermissions.None)
      {
        this._displayname = this._file.Name;
        this.DetailsRetrieved();
      }
      this.LogEvent("FileDetails(Code: {0}, Name: {1}, Id: {2})", (object) msg.Code, (object) this._file.Name, (object) this._file.Id);
      // The server already deleted the item, so the create becomes a delete of whatever exists
      // locally.
      if (this._file.DeletedDate != DateTime.MinValue)
      {
        this.LogEvent("item has been deleted since we added to the list, deleted date: {0}", (object) this._file.DeletedDate.Ticks);
        SyncObject syncObject;
        if (this._file.Type == FileType.File)
          syncObject = (SyncObject) new DownSyncFileDeleteObject(this._usersession, new FileId(this._file.Id, this._file.Backup));
        else
          syncObject = (SyncObject) new DownSyncFolderDeleteObject(this._usersession, new FileId(this._file.Id, this._file.Backup));
        // If this object cannot change into the delete object in place, the delete is queued as a
        // separate item.
        if (!this.Morph(syncObject, msg))
          this.Transmit((SyncObject) new SyncItem(syncObject), true);
        return true;
      }
      GardaliaFileData gardaliaFileData = this._usersession.MetadataHandler.LoadFileData(this._file.Id);
      // Known locally by id means the item needs updating, not creating. The update object is
      // handed a FileDetails message built from `_file`.
      if (gardaliaFileData != null)
      {
        this.LogEvent("Item exists by ID on the client {0}", (object) this._fileid);
        SyncObject syncObject = this._file.Type == FileType.File ? (SyncObject) new DownSyncFileUpdateObject(this._usersession, new FileId(this._fileid, this.IsBackup)) : (SyncObject) new DownSyncFolderUpdateObject(this._usersession, new FileId(this._fileid, this.IsBackup));
        if (!this.Morph(syncObject, new Message(MessageCode.FileDetails, new ITransmittable[1]
        {
          (ITransmittable) this._file
        })))
          this.Transmit(syncObject, true);
        return true;
      }
      this.LogEvent("File does not exist on client", new object[0]);
      GardaliaFileData gardaliaFileData1 = this._usersession.MetadataHandler.LoadFileData(this._file.ParentId);
      // The parent must exist and be live locally. This object retries after a create of the
      // parent, queued with the flag set to true.
      if (gardaliaFileData1 == null || gardaliaFileData1.Deleted)
      {
        this.LogEvent(gardaliaFileData1 == null ? "Parent does not exist - {0}" : "Parent is deleted - {0}", (object) this._file.ParentId);
        if (this.PriorityQueued)
          this.ReQueue();
        else
          this.ReQueuePriority();
        this.Transmit((SyncObject) new SyncItem((SyncObject) new DownSyncFolderCreateObject(this._usersession, new FileId(this._file.ParentId, this._file.Backup), true)), true);
        return true;
      }
      // Another local item already holds this name under the parent.
      if (this._usersession.MetadataHandler.FileExistsUnderParentId(this._file.ParentId, this._file.Name))
      {
        this.LogEvent("File exists in parent folder by name - {0}", (object) this._file.Id);
        GardaliaFileData gardaliaFileData2 = this._usersession.MetadataHandler.GetMetadataByParentIdAndName(this._file.ParentId, this._file.Name);
        // The disk holds the name but the metadata has no live entry for it. Both types end the
        // same way, with a one-time integrity-check prompt and no change.
        if (gardaliaFileData2 == null || gardaliaFileData2.Deleted)
        {
          this.LogEvent("Physical item exists but map entry is " + (gardaliaFileData2 == null ? "null" : "deleted - " + gardaliaFileData2.Id), new object[0]);
          if (this._file.Type == FileType.Folder)
          {
            this.LogEvent("Existing item is a folder, creating map and metadata for it", new object[0]);
            if (!this._notified)
            {
              this._notificationManager.ShowNotification(this._usersession.GetResourceString("Integrity_RunNow"), ToolTipIcon.Error, new Action<bool>(this._usersession.IntegrityCheckDelegate));
              this._notified = true;
            }
            return false;
          }
          this.LogEvent("Existing item is a file, cannot continue", new object[0]);
          if (!this._notified)
          {
            this._notificationManager.ShowNotification(this._usersession.GetResourceString("Integrity_RunNow"), ToolTipIcon.Error, new Action<bool>(this._usersession.IntegrityCheckDelegate));
            this._notified = true;
          }
          return false;
        }
        // Switches to inspecting the clashing item: its details reply comes back here and goes to
        // `ProcessExistingDetails`.
        this._state = RequestState.GetExistingDetails;
        this._message = new Message(MessageCode.GetFileDetails, new ITransmittable[1]
        {
          (ITransmittable) new FileId(gardaliaFileData2.Id, gardaliaFileData2.Backup)
        });
        return false;
      }
      this.LogEvent("Creating file item {0}, {1} ({2})", (object) this._file.Name, (object) this._file.Id, (object) this._file.Type);
      // Parent metadata exists but the folder is gone from disk, so its metadata is removed and
      // nothing is created.
      if (!this._usersession.MetadataHandler.PhysicalItemExists(gardaliaFileData1))
      {
        this.LogEvent("Parent does not exist!!", new object[0]);
        this._usersession.MetadataHandler.DeleteFileMetaData(gardaliaFileData1.Id, true);
        return false;
      }
      // A failed create on disk is retried later rather than failing the object.
      try
      {
        this._usersession.MetadataHandler.CreateNewFilesystemObject(this._file, this._file.Type == FileType.File);
      }
      catch (Exception ex)
      {
        this.LogEvent("Error creating file in DownSyncFileCreate:\r\n {0}", (object) ex.ToString());
        this.ReQueue();
        return true;
      }
      // Only files carry content, and none is fetched while presyncing or for items that
      // `ShouldTransfer` rejects.
      if (this._file.Type == FileType.File && !this._usersession.IsPresyncing)
      {
        GardaliaFileData gardaliaFileData2 = this._usersession.MetadataHandler.LoadFileData(this._file.Id);
        if (!gardaliaFileData2.Deleted && this._usersession.MetadataHandler.ShouldTransfer(gardaliaFileData2))
          this.QueueDownload((Gardalia.Synchronisation.DataTransfer.DataTransfer) new Gardalia.Synchronisation.DataTransfer.FileDownloadObject(this._usersession, gardaliaFileData2));
      }
      return true;
    }

    /// <summary>
    /// Handles FileNotFound. In Normal state it just retries. In other states it treats the server
    /// as lacking the item found locally at `_file`'s location. It either pushes a merged copy up
    /// or records a type conflict.
    /// </summary>
    private bool FileNotFound()
    {
      if (this._state == RequestState.Normal)
      {
        this.LogEvent("FileNotFound for RequestState.Normal, requeuing", new object[0]);
        this.ReQueue();
        return true;
      }
      this.LogEvent("FileNotFound(), looking up {0} in parent {1}", (object) this._file.Name, (object) this._file.ParentId);
      GardaliaFileData byParentIdAndName = this._usersession.MetadataHandler.GetMetadataByParentIdAndName(this._file.ParentId, this._file.Name);
      // Nothing local at that location means there is nothing to merge; the object ends with true.
      if (byParentIdAndName == null)
      {
        this.LogEvent("Item not found", new object[0]);
        return true;
      }
      Gardalia.Objects.File serverItem = this.BuildFileItem(byParentIdAndName);
      // Same type and not a duplicate lets the local and server versions be merged into one
      // composite.
      if (byParentIdAndName.Type == this._file.Type && !byParentIdAndName.Duplicate)
      {
        Gardalia.Objects.File composite = this.CreateCompositeFile(serverItem, this._file, byParentIdAndName.ChangeLog);
        // A null composite means the versions could not be merged; the conflict is left as it
        // stands.
        if (composite == null)
        {
          this.LogEvent("We have a conflict for this file", new object[0]);
          return true;
        }
        this.LogEvent("Composite created so update on server", new object[0]);
        // Sends the composite with ForceFileUpdate; its FileDetailsUpdated reply is handled by
        // `FileDetailsUpdated`.
        this._message = new Message(MessageCode.ForceFileUpdate, new ITransmittable[1]
        {
          (ITransmittable) composite
        });
        return false;
      }
      this.LogEvent(byParentIdAndName.Duplicate ? "existing data is a duplicate" : "Items are of different type so getting additional information", new object[0]);
      Message message1 = new Message(MessageCode.GetPathFromId, new ITransmittable[1]
      {
        (ITransmittable) new FileId(this._file.Id, this._file.Backup)
      });
      Message additionalData = this.GetAdditionalData(message1);
      // Duplicates get DuplicatesForeverTypeConflict; a type mismatch gets NamespaceTypeConflict.
      ConflictType conflictType = byParentIdAndName.Duplicate ? ConflictType.DuplicatesForeverTypeConflict : ConflictType.NamespaceTypeConflict;
      // Without a server path the conflict uses an empty path for the server side.
      if (additionalData == null || additionalData.Data.Length == 0)
      {
        this.LogEvent("We have a type conflict", new object[0]);
        this.AddConflict(new ConflictFile(byParentIdAndName), new ConflictFile(this._file, string.Empty), conflictType, byParentIdAndName.ChangeLog);
      }
      else
      {
        FilePath filePath = new FilePath(additionalData.Data[0]);
        this.LogEvent("We have a type conflict and a path from the server", new object[0]);
        this.AddConflict(new ConflictFile(byParentIdAndName), new ConflictFile(this._file, filePath.Path), conflictType, byParentIdAndName.ChangeLog);
      }
      return true;
    }

    /// <summary>
    /// After a parent update succeeds, restarts with a plain details request at priority.
    /// </summary>
    private bool ProcessParentUpdated()
    {
      this._state = RequestState.Normal;
      this._message = new Message(MessageCode.GetFileDetails, new ITransmittable[1]
      {
        (ITransmittable) new FileId(this._fileid, this.IsBackup)
      });
      if (this.PriorityQueued)
        this.ReQueue();
      else
        this.ReQueuePriority();
      return true;
    }

    /// <summary>
    /// Handles the details of the local item that holds `_file`'s name. `msg` is the reply to the
    /// request set at the name-clash step in `FileDetails`. The usual branch compares that item
    /// with the server to decide between deleting, re-binding, updating or raising a conflict.
    /// After more than five sends for a folder, it inspects the clashing folder's children instead.
    /// </summary>
    private bool ProcessExistingDetails(Message msg)
    {
      // For example, a folder on its sixth send takes this branch; a file never does, whatever its
      // send count.
      if (this.SendCount > 5 && this._file.Type == FileType.Folder)
      {
        GardaliaFileData byParentIdAndName = this._usersession.MetadataHandler.GetMetadataByParentIdAndName(this._file.ParentId, this._file.Name);
        Gardalia.Objects.File file1 = new Gardalia.Objects.File(msg.Data[0]);
        // The clashing local folder is gone, so the clash may have cleared and the object starts
        // over.
        if (byParentIdAndName == null || byParentIdAndName.Deleted)
        {
          this._message = (Message) null;
          this._state = RequestState.Normal;
          this.ReQueue();
          return true;
        }
        // Looks for children that the server moved out of this folder into a same-named folder
        // with a different id.
        foreach (GardaliaFileData childItem in this._usersession.MetadataHandler.GetChildItems(byParentIdAndName))
        {
          Message additionalData = this.GetAdditionalData(new Message(MessageCode.GetFileDetails, new ITransmittable[1]
          {
            (ITransmittable) new FileId(childItem.Id, childItem.Backup)
          }));
          // A null reply stops the scan and retries later.
          if (additionalData == null)
          {
            this.ReQueue();
            return true;
          }
          if (additionalData.Data.Length != 0)
          {
            Gardalia.Objects.File file2 = new Gardalia.Objects.File(additionalData.Data[0]);
            // The child's parent differs between the server and local copies, and no local move
            // explains the difference.
            if (!SyncObject.StringsMatch(file2.ParentId, childItem.ParentId) && !childItem.ChangeLogContains(ChangeType.Move))
            {
              GardaliaFileData gardaliaFileData = this._usersession.MetadataHandler.LoadFileData(file2.ParentId);
              // Only a new parent unknown or deleted locally needs its server details fetched.
              if (gardaliaFileData == null || gardaliaFileData.Deleted)
              {
                Message additionalData2 = this.GetAdditionalData(new Message(MessageCode.GetFileDetails, new ITransmittable[1]
                {
                  (ITransmittable) new FileId(file2.ParentId, file2.Backup)
                }));
                if (additionalData2 == null || additionalData2.Data.Length == 0)
                {
                  this.ReQueue();
                  return true;
                }
                Gardalia.Objects.File file3 = new Gardalia.Objects.File(additionalData2.Data[0]);
                // The child's new parent is a live server folder at the same parent and name as
                // the clashing item but with a different id.
                if (!(file3.DeletedDate != DateTime.MinValue) && SyncObject.StringsMatch(file3.ParentId, file1.ParentId) && (SyncObject.StringsMatch(file3.Name, file1.Name) && file3.Id != file1.Id))
                {
                  // If the clashing item's server version differs and it was renamed or moved, its
                  // update runs first. The send count is reset so this object does not come
                  // straight back to this branch.
                  if (!GardaliaFileData.RowVersionsMatch(file1.RowVersion, byParentIdAndName.RowVersion) && (!SyncObject.StringsMatch(file1.Name, byParentIdAndName.FileName) || !SyncObject.StringsMatch(file1.ParentId, byParentIdAndName.ParentId)))
                  {
                    SyncObject syncObject = file1.Type == FileType.File ? (SyncObject) new SyncItem((SyncObject) new DownSyncFileUpdateObject(this._usersession, new FileId(file1.Id, file1.Backup))) : (SyncObject) new SyncItem((SyncObject) new DownSyncFolderUpdateObject(this._usersession, new FileId(file1.Id, file1.Backup)));
                    this.ResetSendCount();
                    if (!this.PriorityQueued)
                      this.ReQueuePriority();
                    else
                      this.ReQueue();
                    this.Transmit(syncObject, true);
                    return true;
                  }
                  // Deleted on the server and unchanged locally, the local folder is updated from
                  // the folder that replaced it.
                  if (file1.DeletedDate != DateTime.MinValue && !byParentIdAndName.HasChanged)
                  {
                    this.UpdateClientItem(byParentIdAndName, file3);
                    return true;
                  }
                  // Otherwise the user resolves a LocationClash, with the server path when one can
                  // be obtained.
                  Message additionalData3 = this.GetAdditionalData(new Message(MessageCode.GetPathFromId, new ITransmittable[1]
                  {
                    (ITransmittable) new FileId(file3.Id, file3.Backup)
                  }));
                  if (additionalData3 == null || additionalData3.Data.Length == 0)
                    this.AddConflict(new ConflictFile(byParentIdAndName), new ConflictFile(file3, ""), ConflictType.LocationClash, byParentIdAndName.ChangeLog);
                  else
                    this.AddConflict(new ConflictFile(byParentIdAndName), new ConflictFile(file3, new FilePath(additionalData3.Data[0]).Path), ConflictType.LocationClash, byParentIdAndName.ChangeLog);
                  this.ReQueue();
                  return true;
                }
              }
            }
          }
        }
      }
      else
      {
        // Here `msg` describes the clashing local item on the server, found by its own id.
        Gardalia.Objects.File file1 = new Gardalia.Objects.File(msg.Data[0]);
        GardaliaFileData byId = this._usersession.MetadataHandler.LoadFileData(file1.Id);
        // The clash item is gone locally, so the name may now be free; start over.
        if (byId == null || byId.Deleted)
        {
          this._message = (Message) null;
          this._state = RequestState.Normal;
          this.ReQueue();
          return true;
        }
        // Local edits on an item the server deleted go to a conflict. The server row version is
        // copied onto the local record first.
        if (!byId.Deleted && byId.HasChanged && file1.DeletedDate != DateTime.MinValue)
        {
          byId.RowVersion = (byte[]) file1.RowVersion.Clone();
          this.AddConflict(new ConflictFile(byId), new ConflictFile(this._file, byId.Path), ConflictType.LocationClash, byId.ChangeLog);
          this.ResetSendCount();
          return true;
        }
        // Server-deleted and unedited: a file is deleted locally before this retries.
        if (!byId.Deleted && file1.DeletedDate != DateTime.MinValue)
        {
          if (byId.Type == FileType.File)
          {
            this._message = (Message) null;
            this._state = RequestState.Normal;
            this.ReQueuePriority();
            this.Transmit((SyncObject) new SyncItem((SyncObject) new DownSyncFileDeleteObject(this._usersession, new FileId(file1.Id, file1.Backup))), true);
            return true;
          }
          this._message = (Message) null;
          this._state = RequestState.Normal;
          // A folder is re-bound to the incoming id instead of being deleted, so the retry finds
          // it by id.
          this._usersession.MetadataHandler.UpdateFileId(byId.Id, this._file.Id);
          this.ReQueuePriority();
          return true;
        }
        // The server moved the clash item; if its new parent is not live locally, that is a
        // LocationClash.
        if (byId.ParentId != file1.ParentId)
        {
          GardaliaFileData gardaliaFileData = this._usersession.MetadataHandler.LoadFileData(file1.ParentId);
          if (gardaliaFileData == null || gardaliaFileData.Deleted)
          {
            byId.RowVersion = (byte[]) file1.RowVersion.Clone();
            this.AddConflict(new ConflictFile(byId), new ConflictFile(this._file, byId.Path), ConflictType.LocationClash, byId.ChangeLog);
            this.ResetSendCount();
            return true;
          }
        }
        // The server item still sits at the same parent and name under another id, so this object
        // cannot take the name. A SingleLocationClash is recorded and the object restarts.
        if (this._file.ParentId == file1.ParentId && this._file.Name == file1.Name && this._file.Id != file1.Id)
        {
          this.LogEvent("Name clash between file {0} and {1}, forcing conflict on {1}", (object) this._file.Id, (object) file1.Id);
          this.AddConflict(new ConflictFile(byId), new ConflictFile(file1, ""), ConflictType.SingleLocationClash, byId.ChangeLog);
          this.ResetSendCount();
          this._state = RequestState.Normal;
          this._message = (Message) null;
          this.ReQueue();
          return true;
        }
        // Otherwise the clash item is updated from the server, which may move it out of the way,
        // and this object retries from a fresh details request.
        if (byId.Type == FileType.File)
          this.Transmit((SyncObject) new SyncItem((SyncObject) new DownSyncFileUpdateObject(this._usersession, new FileId(byId.Id, byId.Backup))), false);
        else
          this.Transmit((SyncObject) new SyncItem((SyncObject) new DownSyncFolderUpdateObject(this._usersession, new FileId(byId.Id, byId.Backup))), false);
        this.LogEvent("ProcessExistingDetails(), requeuing", new object[0]);
        this._state = RequestState.Normal;
        this._message = new Message(MessageCode.GetFileDetails, new ITransmittable[1]
        {
          (ITransmittable) new FileId(this._fileid, this.IsBackup)
        });
        this.ReQueue();
        return true;
      }
      // Reached when the child scan finds no moved child to act on.
      return true;
    }

    /// <summary>
    /// Handles the reply to an update. In UpdateParent state it restarts the lookup. Otherwise it
    /// applies the server's copy to the local item at that parent and name, if that item is live.
    /// </summary>
    private bool FileDetailsUpdated(Message msg)
    {
      if (this._state == RequestState.UpdateParent)
        return this.ProcessParentUpdated();
      Gardalia.Objects.File file = new Gardalia.Objects.File(msg.Data[0]);
      this.LogEvent("FileDetailsUpdated({0}) - {1}", (object) file.Id, (object) file.Name);
      GardaliaFileData byParentIdAndName = this._usersession.MetadataHandler.GetMetadataByParentIdAndName(file.ParentId, file.Name);
      if (byParentIdAndName == null || byParentIdAndName.Deleted)
      {
        this.LogEvent("fileData is null", new object[0]);
        return true;
      }
      this.UpdateClientItem(byParentIdAndName, file);
      return true;
    }

    private bool FileChanged()
    {
      this.LogEvent("FileChanged(), starting again...", new object[0]);
      // The server item changed while being processed, so the whole lookup restarts from Normal
      // with a fresh request.
      this._message = new Message(MessageCode.GetFileDetails, new ITransmittable[1]
      {
        (ITransmittable) new FileId(this._fileid, this.IsBackup)
      });
      this._state = RequestState.Normal;
      return false;
    }

    /// <summary>
    /// Entries after the first in a force-undelete reply are further items. Their server row
    /// versions are copied onto live local records and saved. With one entry or none there is
    /// nothing to do.
    /// </summary>
    private void ProcessForceUndelete(Message msg)
    {
      if (msg.Data.Length <= 1)
        return;
      for (int index = 1; index < msg.Data.Length; ++index)
      {
        Gardalia.Objects.File file = new Gardalia.Objects.File(msg.Data[index]);
        GardaliaFileData gardaliaFileData = this._usersession.MetadataHandler.LoadFileData(file.Id);
        if (gardaliaFileData != null && !gardaliaFileData.Deleted)
        {
          // Cloning keeps the saved row version from sharing the array held by the parsed server
          // object.
          gardaliaFileData.RowVersion = (byte[]) file.RowVersion.Clone();
          this._usersession.MetadataHandler.SaveFileData(gardaliaFileData);
        }
      }
    }

    /// <summary>
    /// Same text as the `LOGNAME` constant.
    /// </summary>
    public override string LogName
    {
      get
      {
        return "DownSyncFileCreateObject";
      }
    }
  }
}
