using System;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Objects.Exceptions;
using Gardalia.Synchronisation.LiveSync;

namespace Gardalia.Synchronisation.DownSync
{
	/// <summary>
	/// The object that represents any file to be synchronised down from the server
	/// </summary>
	public class DownSyncFileDeleteObject : SyncObject
	{
		#region Private variables
		private const string LOGNAME = "DownSyncFileDeleteObject";
		//Get from constructor
		private string _fileid;
		//set from FileDetails
		private File _clientfile;
		//Setfrom FileDetails or FileDetailsUpdated
		private File _serverfile;
		private GardaliaFileData _clientdata;
		private Message _message;
		internal string _displayname;
		private bool _notified = false;
		private TeamFolderPermissions _rootPermission = TeamFolderPermissions.ReadWrite;
		#endregion

		#region Public interface - virtuals
		/// <summary>
		/// Only the id is kept from the FileId; the backup flag comes from the base class when the
		/// request is built.
		/// </summary>
		public DownSyncFileDeleteObject(IUserSession session, FileId fileid) : base(session, fileid.Id)
		{
			_fileid = fileid.Id;
		}

		/// <summary>
		/// Gets a friendly name to indicate exactly what the file or folder is graphically
		/// </summary>
		public override string DisplayName
		{
			// A null display name is kept as null rather than formatted.
			get { return _displayname == null ? null : string.Format(GetResourceString("Sync_DeletingFile"), _displayname); }
		}

		/// <summary>
		/// Gets the next message in this item's lifecycle to send to the server
		/// </summary>
		public override Message Message
		{
			get
			{
				//Do not send the message if we are retrying the message
				if (_message == null)
				{
					// The request is built lazily and kept, so repeated reads return the same
					// message until a handler clears it.
					_message = new Message(MessageCode.GetFileDetails, new FileId(_fileid, IsBackup));
				}
				return _message;
			}
		}

		/// <summary>
		/// Gets a value indicating upload or download
		/// </summary>
		public override SyncDirection Direction
		{
			get { return SyncDirection.Down; }
		}
		
		/// <summary>
		/// Gets a value indicating whether the current transmission has finished
		/// </summary>
		/// <param name="msg">The message returned by the server</param>
		/// <returns>True to remove from the queue</returns>
		public override bool TransmissionComplete(Message msg)
		{
			base.TransmissionComplete(msg);

			switch (msg.Code)
			{
				case MessageCode.FileDetails:
					return FileDetails(msg);
				case MessageCode.FileNotFound:
					return FileNotFound();
				case MessageCode.FileDetailsUpdated:
					return FileDetailsUpdated(msg);
				case MessageCode.FileChanged:
					return FileChanged();
				case MessageCode.FileExists:
					{
						// The server reports an existing item, so this delete becomes an update of
						// that item under its own id and parent.
						File fileExists = new File(msg.Data[0]);
						SyncObject so;
						// The type comes from _serverfile, which a FileDetails reply must have set
						// earlier.
						if (_serverfile.Type == FileType.File)
							so = new DownSyncFileUpdateObject(_usersession, new FileId(fileExists.Id, fileExists.ParentId, fileExists.Name, fileExists.Backup));
						else
							so = new DownSyncFolderUpdateObject(_usersession, new FileId(fileExists.Id, fileExists.ParentId, fileExists.Name, fileExists.Backup));
						if (!Morph(so, new Message(MessageCode.FileDetails, new ITransmittable[] { fileExists })))
							Transmit(so, true);
						return true;
					}
				case MessageCode.ParentNotFound:
					return ParentNotFound(msg);
				case MessageCode.CannotUndeleteFile:
					return CannotUndeleteFile();
				default:
				{
					// Any unexpected reply resets the lifecycle, and the item goes back to the
					// queue for a fresh attempt.
					_message = null;
					LogEvent(msg);
					ReQueue();
					return true;
				}
			}
		}

		/// <summary>
		/// Sets the transmission to state failed and provide a reason
		/// </summary>
		/// <param name="reason">Connection or server failed</param>
		/// <param name="message">The message returned from the server</param>
		public override void TransmissionFail(FailureReason reason, string message)
		{
			// After a failed transmission the next Message call rebuilds the GetFileDetails
			// request instead of resending a later step.
			_message = null;
			base.TransmissionFail(reason, message);
		}

		#endregion Public interface - virtuals

		#region Private interface - private methods

		/// <summary>
		/// The parent folder was not found, check the local time to see if it has changed
		/// </summary>
		/// <param name="msg">The parentNotFound message containing data</param>
		/// <returns>Always true</returns>
		private bool ParentNotFound(Message msg)
		{
			LogEvent("ParentNotFound()");
			//We may have save data in the message
			File file = (msg.Data.Length > 0 ? new File(msg.Data[0]) : null);
			if (file == null)
			{
				//Queue a create on the client
				Transmit(new SyncItem(new FolderCreateObject(_usersession, _clientfile.ParentId)), true);
				LogEvent("Queuing FolderCreate for id " + _clientfile.ParentId);
			}
			else
			{
				ParentNotFound(file);
			}
			// Clearing the message makes the next attempt start again with GetFileDetails.
			_message = null;
			ReQueue();
			return true;
		}

		/// <summary>
		/// Simply delete the file in the case of the server not being able to undelete it (probably a real source conflict)
		/// </summary>
		private bool CannotUndeleteFile()
		{
			LogEvent("Server file cannot be undeleted, deleting client item");
			// Without local metadata there is nothing to delete, and the job ends.
			GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(_serverfile.Id);
			if (fileData == null)
				return true;
			try
			{
				// Unused file handles are released before every local delete in this class.
				_usersession.FileSystem.ReleaseUnusedFiles();

				try
				{
					//NB this is actually a purge in backup because, of course, we are doing this...
					LogEvent("Deleting file");
					// The second argument is passed as true on every delete in this class.
					_usersession.MetadataHandler.DeleteFileMetaData(_serverfile.Id, true);
				}
#pragma warning disable 0168
				catch(System.IO.IOException ex)
				{
					LogEvent("Delete failed, trying again\r\n" + ex.Message);

					// The user is told at most once per object. The "directory is not empty" case
					// is left silent, since children still being removed clear it on a later
					// retry.
					if (!_notified && ex.Message.IndexOf("The directory is not empty") == -1)
					{
						_notificationManager.ShowNotification(string.Format(GetResourceString("Sync_CannotBeDeleted"), _serverfile.Name), ToolTipIcon.Info);
						_notified = true;
					}
					ResetSendCount();
					ReQueue();
					return true;
				}
			}
			catch(Exception ex)
			{
				LogEvent("Delete failed, trying again\r\n" + ex.Message);
				ReQueue();
			}
			return true;
		}

		/// <summary>
		/// Called when the server is returning file details of an existing file
		/// </summary>
		/// <param name="msg">The message containing the file data</param>
		/// <returns>If the server returns a file that has not been either deleted or updated we need to hang on
		/// to this object and get the client's version of that file</returns>
		private bool FileDetails(Message msg)
		{
			_serverfile = new File(msg.Data[0]);
			LogEvent("FileDetails() _serverfile = {0} ({1})", _serverfile.Name, _serverfile.Id);
			// A DeletedDate of DateTime.MinValue means the server item is not deleted. In that
			// case this delete no longer applies and the work becomes an update of the matching
			// type.
			if (_serverfile.DeletedDate == DateTime.MinValue)
			{
				LogEvent("_serverfile not deleted");
				SyncObject so = (_serverfile.Type == FileType.File ? new DownSyncFileUpdateObject(_usersession, new FileId(_serverfile.Id, _serverfile.Backup)) : new DownSyncFolderUpdateObject(_usersession, new FileId(_serverfile.Id, _serverfile.Backup)));
				// Morph receives the FileDetails message already in hand, so the update object can
				// carry on from it. If morphing is refused, the update is transmitted as a
				// separate item instead.
				if (!Morph(so, msg))
					Transmit(so, true);
				return true;
			}

			//Get the permission of the root this file is in
			_rootPermission = _usersession.MetadataHandler.GetPermissionForRootId(_serverfile.RootId);
			// The display name is only set when the user has some permission on the root, so items
			// in roots with no access show no progress text.
			if (_rootPermission != TeamFolderPermissions.None)
			{
				_displayname = _serverfile.Name;
				DetailsRetrieved();
			}
			_clientdata = _usersession.MetadataHandler.LoadFileData(_serverfile.Id);
			_clientfile = BuildFileItem(_serverfile.Id);
			// With no metadata under the server id, the item is looked up by parent and name. A
			// locally created item may still hold a client-side id.
			if (_clientdata == null)
			{
				LogEvent("_clientdata == null");
				GardaliaFileData matchingClientFile = _usersession.MetadataHandler.GetMetadataByParentIdAndName(_serverfile.ParentId, _serverfile.Name);
				if (matchingClientFile == null)
				{
					LogEvent("clientData == null");
					//Nothing to undelete, so nothing to return - this is what we hit if the local delete is successful
					return true;
				}
				
				// A local item without a Create entry may still be unknown to the server. If the
				// server does not return FileDetails for its id, a Create is logged so the check
				// below treats it as a new file.
				if (!matchingClientFile.ChangeLogContains(ChangeType.Create))
				{
					Message m = GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(matchingClientFile.Id, matchingClientFile.Backup)));
					if (m != null && m.Code != MessageCode.FileDetails)
						matchingClientFile.LogChange(new Change(ChangeType.Create));
				}
				//If the client file isnt a create, family force the created file to be deleted and ignore any schenanigans on its parent
				if (!matchingClientFile.ChangeLogContains(ChangeType.Create) || matchingClientFile.Duplicate)
				{
					LogEvent((matchingClientFile.Duplicate ? "Client file is a duplicate" : "ChangeLog does not contain a Create"));
					return true;
				}

				if (matchingClientFile.Deleted)
				{
					//Delete the file/folder here.
					//This could be done on server, but all the fancy undelete folder stuff complicates the fact
					_usersession.FileSystem.ReleaseUnusedFiles();
					_usersession.MetadataHandler.DeleteFileMetaData(matchingClientFile.Id, true);
					LogEvent("clientData.Deleted == true");
					return true;
				}
				LogEvent("Taking over the server item");
				//Ignore the parent folder and set the server values into the client file
				_clientfile = BuildFileItem(matchingClientFile.Id);
				_clientdata = matchingClientFile;
				_clientfile.Id = _serverfile.Id;
				_clientfile.UpdateTime = _serverfile.UpdateTime;
				// RowVersion is cloned so the client file never shares its array with _serverfile.
				_clientfile.RowVersion = (byte[])_serverfile.RowVersion.Clone();
				LogEvent("_clientfile.Id = {0}, _clientfile.UpdateTime = {1}", _clientfile.Id, _clientfile.UpdateTime.ToFileTimeUtc());
				// Returning false keeps this object queued, and the Message getter then sends this
				// update, which asks the server to take the client file's id.
				_message = new Message(MessageCode.UpdateFileDetailsTakeID, _clientfile);
				return false;
			}
			else
			{
				LogEvent("The file exists on the client");
				if (_clientdata.Deleted)
				{
					//Delete the file/folder here.
					//This could be done on server, but all the fancy undelete folder stuff complicates the fact
					_usersession.FileSystem.ReleaseUnusedFiles();
					_usersession.MetadataHandler.DeleteFileMetaData(_clientdata.Id, true);
					LogEvent("The client file has been deleted, exiting");
					return true;
				}
				//If the client file exists and has changed - new file gets the priority
				if (_clientdata.HasChanged && !_clientdata.ChangeLogContains(ChangeType.Duplicate) || _clientdata.Type == FileType.Folder && _usersession.MetadataHandler.HaveChildrenChanged(_clientdata))
				{
					LogEvent("The file has changed on the client");
					//If the client file is in the same place as the server file then there is no need to further look into
					//the parent folders as any restore requirement will have come from a new file created on the client - new file gets priority
					if(StringsMatch(_clientfile.ParentId, _serverfile.ParentId) && StringsMatch(_clientfile.Name, _serverfile.Name))
					{
						LogEvent("Undeleting server item");
						//Ignore the parent folder and set the server values into the client file
						_clientfile.UpdateTime = _serverfile.UpdateTime;
						_clientfile.RowVersion = (byte[])_serverfile.RowVersion.Clone();
						_message = _clientdata.ChangeLogContains(ChangeType.Contents) ? new Message(MessageCode.ForceFileUpdate, new ITransmittable[] { _clientfile }) : new Message(MessageCode.UpdateFileDetails, new ITransmittable[] { _clientfile });
					}
					else
					{
						LogEvent("Getting further information from server");
						Message response;
							// The server is asked whether something already sits at the client's
							// parent and name before the deleted item is restored there.
							response = GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(_clientfile.ParentId, _clientfile.Name, _clientfile.Backup)));
						//If the file/folder is not there then we are good to undelete this one
						if (response != null && response.Code == MessageCode.FileNotFound)
						{
							//Ignore the parent folder and set the server values into the client file
							LogEvent("Undeleting server item");
							_clientfile.UpdateTime = _serverfile.UpdateTime;
							_clientfile.RowVersion = (byte[])_serverfile.RowVersion.Clone();
							_message = _clientdata.ChangeLogContains(ChangeType.Contents) ? new Message(MessageCode.ForceFileUpdate, new ITransmittable[] { _clientfile }) : new Message(MessageCode.UpdateFileDetails, new ITransmittable[] { _clientfile });
							return false;
						}
						else if (response != null && response.Code == MessageCode.FileDetails)
						{
							File clientCopy = null;
							// The first entry that is not deleted wins. If every returned entry is
							// deleted, clientCopy ends as null and the item is undeleted.
							foreach (byte[] b in response.Data)
							{
								clientCopy = new File(b);
								if (clientCopy.DeletedDate == DateTime.MinValue)
									break;
								clientCopy = null;
							}
							if (clientCopy != null)
							{
								//We will assume that the server is correct (it knows more than us) and a move for this object is in a queue
								LogEvent("File exists at new location, queue update");
								SyncObject so = clientCopy.Type == FileType.File ? new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(clientCopy.Id, clientCopy.Backup))) : new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(clientCopy.Id, clientCopy.Backup)));
								// This object is requeued before the update for the live copy is
								// sent. That way the move can settle and the delete is re-checked
								// afterwards.
								ReQueue();
								Transmit(so, false);
								return true;
							}
							else
							{
								//Ignore the parent folder and set the server values into the client file
								LogEvent("Undeleting server item");
								_clientfile.UpdateTime = _serverfile.UpdateTime;
								_clientfile.RowVersion = (byte[])_serverfile.RowVersion.Clone();
								_message = _clientdata.ChangeLogContains(ChangeType.Contents) ? new Message(MessageCode.ForceFileUpdate, new ITransmittable[] { _clientfile }) : new Message(MessageCode.UpdateFileDetails, new ITransmittable[] { _clientfile });
								return false;
							}
						}
						else
						{
							LogEvent("Unexpected response " + (response != null ? response.Code.ToString() : "null") + ", retrieving file details");
							ReQueue();
							return true;
						}
					}
				}
				else if (_usersession.MetadataHandler.HasChildren(_clientdata))
				{
					//If there are still children of this item, we need to wait until they are synched.
					//This is why we are not using the AddSyncObject() shortcut
					LogEvent("Children not deleted yet, queuing child items and requeuing");
					GardaliaFileData[] items = _usersession.MetadataHandler.GetChildItems(_clientdata);
					foreach (GardaliaFileData data in items)
					{
						if (data.Type == FileType.File)
						{
							_synchronisationHandler.QueueSyncItem(new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(data.Id, data.Backup), false, true)), false, data.Backup);
						}
						else
						{
							_synchronisationHandler.QueueSyncItem(new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(data.Id, data.Backup), false, true)), false, data.Backup);
						}
					}
					// The send count is reset because waiting for children or a busy file is
					// expected, and should not count as a failed attempt.
					ResetSendCount();
					ReQueue();
					return true;
				}
				else
				{
					try
					{
						_usersession.FileSystem.ReleaseUnusedFiles();
						try
						{
							LogEvent("Deleting file");
							//NB this is actually a purge in backup because, of course, we are doing this...
							_usersession.MetadataHandler.DeleteFileMetaData(_serverfile.Id, true);
							LogEvent("File deleted");
						}
#pragma warning disable 0168
						catch(System.IO.IOException ex)
						{
							LogEvent("Delete failed, trying again\r\n" + ex.Message);

							// Same once-only rule as the client-item delete: a non-empty directory
							// is retried without a notification.
							if (!_notified && ex.Message.IndexOf("The directory is not empty") == -1)
							{
								_notificationManager.ShowNotification(string.Format(GetResourceString("Sync_CannotBeDeleted"), _serverfile.Name), ToolTipIcon.Info);
								_notified = true;
							}
							ResetSendCount();
							ReQueue();
							return true;
						}
					}
					catch(Exception ex)
					{
						LogEvent("Delete failed, trying again\r\n" + ex.Message);
						ReQueue();
					}
					return true;
				}
			}
			return false;
		}

		//Simply requeue as we are not going to restore a file that doesnt exist
		private bool FileNotFound()
		{
			// A missing server item leaves nothing to restore, so the object is only requeued.
			LogEvent("FileNotFound()");
			ReQueue();
			return true;
		}

		/// <summary>
		/// If this object is still required, then the server will send an updated file details object
		/// and the state of the client data must be checked
		/// </summary>
		/// <param name="msg">The message containing the appropriate updated file details</param>
		/// <returns>false if the job failed</returns>
		private bool FileDetailsUpdated(Message msg)
		{
			_serverfile = new File(msg.Data[0]);
			LogEvent("FileDetailsUpdated(), _serverfile.Name = {0}, _serverfile.Id = {1}", _serverfile.Name, _serverfile.Id);
			// The server has issued a different id for this item. The local metadata is renamed
			// first, so later lookups use the server id.
			if (!StringsMatch(_clientdata.Id, _serverfile.Id))
			{
				LogEvent("IDs do not match, updating client");
				_usersession.FileSystem.ReleaseUnusedFiles();

				//The file should not keep the update time. This really needs to get turned into an update after the object is resychronised
				LogEvent("Setting ID from {0} to {1}", _clientdata.Id, _serverfile.Id);
				_usersession.MetadataHandler.UpdateFileId(_clientdata.Id, _serverfile.Id);
				_clientfile.Id = _serverfile.Id;

				//If the file has not had time to be uploaded then either queue up a content change on the changelog or simply a change
				if (_clientfile.Type != FileType.Folder)
				{
					// This lookup uses the id given to the constructor.
					GardaliaFileData foundMetaData = _usersession.MetadataHandler.LoadFileData(_fileid);
					// A contents change with no hash yet has not been uploaded under the old id,
					// so the contents change is queued again.
					if (!foundMetaData.ChangeLogContains(ChangeType.Duplicate) && foundMetaData.ChangeLogContains(ChangeType.Contents) && string.IsNullOrEmpty(foundMetaData.Hash))
					{
						LogEvent("Requeuing hash as id has changed");
						FileContentsChangeObject o = new FileContentsChangeObject(_usersession, foundMetaData.Id, foundMetaData.Path);
						Transmit(new SyncItem(o));
					}
					else if (foundMetaData.ChangeLogContains(ChangeType.Upload))
					{
						LogEvent("Requeuing hash as id has changed");
						DirectUploadChangeObject o = new DirectUploadChangeObject(_usersession, foundMetaData.Id, foundMetaData.Path);
						Transmit(new SyncItem(o));
					}
					else if (foundMetaData.ChangeLogContains(ChangeType.Duplicate))
					{
						LogEvent("Queuing Duplicate");
						Transmit(new SyncItem(new FileDuplicateObject(_usersession, foundMetaData.Id, foundMetaData.Path)));
					}
				}
			}
			// This reload uses the possibly new id set above.
			GardaliaFileData cd = _usersession.MetadataHandler.LoadFileData(_clientfile.Id);
			// Comparing change log lengths detects local edits made while this object was waiting.
			// If the length is unchanged, the server details are applied. Otherwise the snapshot
			// is rebuilt and the message cleared, so the lifecycle restarts from GetFileDetails.
			if (cd.ChangeLog.Length == _clientdata.ChangeLog.Length)
			{
				LogEvent("The file has not changed");
				UpdateClientItem(_serverfile);
				return true;
			}
			//The client file has changed since the last sync. Call again to resync
			LogEvent("The file has changed on the client, restarting....");
			_clientdata = cd;
			_clientfile = BuildFileItem(_clientfile.Id);
			_message = null;
			return false;
		}

		// File Changed
		private bool FileChanged()
		{
			LogEvent("FileChanged()");
			// A FileChanged reply ends this object with no further action.
			return true;
		}

		/// <summary>
		/// Gets a string that describes the class to be used to identify it in the log
		/// </summary>
		public override string LogName
		{
			get { return LOGNAME; }
		}

		#endregion
	}
}
