/*
 * Tracks commands that are in progress in a table keyed by an integer id, and moves each one
 * through a fixed sequence of calls. CommandStart asks FactoryCreateCommand for a Command subclass
 * that matches the CommandType and stores it under the id. Each CommandSet*Argument call looks the
 * command up by id and adds one named parameter. A CommandExecute* method runs the matching
 * virtual method and returns its result, and CommandFinished removes the entry. The table is
 * static, so every CommandHandler instance shares the same ids, and every public entry point
 * catches any exception, logs it through Logging.LogError and returns a fallback value.
 */
using System;
using System.Collections;

namespace Gardalia.Mac
{
	/// <summary>
	/// Holds no instance state: every instance works on the same static command table, so a command
	/// started through one handler can be executed through another.
	/// </summary>
	public class CommandHandler
	{
	  /// <summary>
	  /// Does nothing; the shared table is created once by the static field initializer at the
	  /// bottom of the class.
	  /// </summary>
	  public CommandHandler()
		{
		}

		//*****************************************************************
		// CommandStart
    //
		// <comment>
		// Starts a new command.
		//*****************************************************************
    public void CommandStart(CommandType command, int commandID)
    {
      // Any failure below, including a null from the factory, is caught and logged, so the caller
      // gets no sign that the command was not registered.
      try
      {
        // For a CommandType that the factory maps to null, such as eConnectCommand or any unlisted
        // value, cmd is null; the next assignment then throws NullReferenceException and nothing
        // is stored under commandID.
        Command cmd = FactoryCreateCommand(command);

        // The type and id are set here instead of being left to the constructor, because some
        // subclasses, such as SetCacheLocation and StartPreSync, are built without the CommandType
        // argument.
        cmd.command = command;
        cmd.commandID = commandID;

        // The indexer replaces any command already stored under the same id, so starting id 7
        // twice keeps only the second command and its empty parameter table.
        commandList[ commandID ] = cmd;
      }
      catch(Exception e)
      {
        Logging.LogError("CommandHandler:CommandStart: Exception! {0}", e.ToString());
      }
    }

		//*****************************************************************
		// CommandSetArgument
    //
		// <comment>
		// Sets a string parameter on a command.
		//*****************************************************************
    public void CommandSetArgument(string key, object value, int commandID)
    {
      // Every CommandSet*Argument method follows the same pattern: look the command up by id, add
      // one parameter, and log on failure.
      try
      {
        // An id that was never started, or has already finished, gives null from the Hashtable
        // indexer; the cast passes the null through, AddParameter then throws
        // NullReferenceException, and that exception is logged.
        Command command = (Command) commandList[ commandID ];
        // AddParameter uses Hashtable.Add, so setting the same key twice on one command throws
        // ArgumentException and keeps the first value; a null key also throws and is logged.
        command.AddParameter( key, value );
      }
      catch(Exception e)
      {
        Logging.LogError("CommandHandler:CommandSetArgument Exception! {0}", e.ToString());
      }
    }

		//*****************************************************************
		// CommandSetIntArgument
    //
		// <comment>
		// Sets an int parameter on a command.
		//*****************************************************************
    public void CommandSetIntArgument(string key, int value, int commandID)
    {
      try
      {
        Command command = (Command) commandList[ commandID ];
        // The int is stored boxed, so anything that casts the stored object back must unbox it as
        // int exactly; unboxing it as uint or long throws InvalidCastException.
        command.AddParameter( key, value );
      }
      catch(Exception e)
      {
        Logging.LogError("CommandHandler:CommandSetIntArgument Exception! {0}", e.ToString());
      }
    }

		//*****************************************************************
		// CommandSetUInt32Argument
    //
		// <comment>
		// Sets an uint parameter on a command.
		//*****************************************************************
    public void CommandSetUInt32Argument(string key, uint value, int commandID)
    {
      try
      {
        Command command = (Command) commandList[ commandID ];
        // Stored as a boxed uint, so it has to be unboxed as uint and not as int.
        command.AddParameter( key, value );
      }
      catch(Exception e)
      {
        Logging.LogError("CommandHandler:CommandSetUInt32Argument Exception! {0}", e.ToString());
      }
    }

		//*****************************************************************
		// CommandSetUInt64Argument
    //
		// <comment>
		// Sets an int64 (ulong) parameter on a command.
		//*****************************************************************
    public void CommandSetUInt64Argument(string key, ulong value, int commandID)
    {
      try
      {
        Command command = (Command) commandList[ commandID ];
        // Stored as a boxed ulong, so it has to be unboxed as ulong.
        command.AddParameter( key, value );
      }
      catch(Exception e)
      {
        Logging.LogError("CommandHandler:CommandSetUInt64Argument Exception! {0}", e.ToString());
      }
    }

		//*****************************************************************
		// CommandSetPointerArgument
    //
		// <comment>
		// Sets a pointer parameter on a command.
		//*****************************************************************
    public void CommandSetPointerArgument(string key, IntPtr value, uint length, int commandID)
    {
      try
      {
        Command command = (Command) commandList[ commandID ];
        // Only the IntPtr value itself is stored under key; the memory it points to is neither
        // read nor copied here.
        command.AddParameter( key, value );
      }
      catch(Exception e)
      {
        Logging.LogError("CommandHandler:CommandSetPointerArgument Exception! {0}", e.ToString());
      }
    }

		//*****************************************************************
		// CommandSetArrayArgument
    //
		// <comment>
		// Sets an array of strings parameter on a command.
		//*****************************************************************
    public void CommandSetArrayArgument(string key, string[ ] valueList, int commandID)
    {
      try
      {
        Command command = (Command) commandList[ commandID ];
        // The array reference is stored as it is, so any later change the caller makes to
        // valueList is seen by the command.
        command.AddParameter( key, valueList );
      }
      catch(Exception e)
      {
        Logging.LogError("CommandHandler:CommandSetArrayArgument Exception! {0}", e.ToString());
      }
    }

		//*****************************************************************
		// CommandExecute
    //
		// <comment>
		// Executes a command that has not return type.
		//*****************************************************************
    public int CommandExecute(int commandID)
    {
      try
      {
        Command command = (Command) commandList[ commandID ];
        // Calls the subclass override; a Command that does not override Execute logs an error and
        // returns 1.
        return command.Execute();
      }
      catch(Exception e)
      {
        Logging.LogError("CommandHandler:CommandExecute: Exception! {0}", e.ToString());
        // 0 is returned when the id is unknown or Execute throws, so callers cannot tell this case
        // apart from an override that returns 0 itself.
        return 0;
      }
    }

    //*****************************************************************
    // CommandExecuteStringResponse
    //
    // <comment>
    // Executes a command with a string response.
    //*****************************************************************
    public string CommandExecuteStringResponse(int commandID)
    {
      try
      {
        Command command = (Command) commandList[ commandID ];
        // Without an override, the base Command returns the text Unimplemented.
        return command.ExecuteStringResponse();
      }
      catch(Exception e)
      {
        Logging.LogError("CommandHandler:CommandExecuteStringResponse Exception! {0}", e.ToString());
        // On failure an empty string is returned, which differs from the base implementation's
        // Unimplemented.
        return "";
      }
    }

    //*****************************************************************
    // CommandExecuteArrayResponse
    //
    // <comment>
    // Executes a command with an array response.
    //*****************************************************************
    public string[ ] CommandExecuteArrayResponse(int commandID)
    {
      try
      {
        Command command = (Command) commandList[ commandID ];
        return command.ExecuteArrayResponse();
      }
      catch(Exception e)
      {
        Logging.LogError("CommandHandler:CommandExecuteArrayResponse Exception! {0}", e.ToString());
        // Null matches what the base ExecuteArrayResponse returns, so a null result can mean
        // either a failure or a command with no override.
        return null;
      }
    }

    //*****************************************************************
    // CommandExecuteObjectResponse
    //
    // <comment>
    //  Executes a command with a generic Object response.
    //*****************************************************************
    public object CommandExecuteObjectResponse(int commandID)
    {
      try
      {
        Command command = (Command) commandList[ commandID ];
        return command.ExecuteObjectResponse();
      }
      catch(Exception e)
      {
        Logging.LogError("CommandHandler:CommandExecuteObjectResponse Exception! {0}", e.ToString());
        // As with arrays, null can come from a failure or from a Command that does not override
        // ExecuteObjectResponse.
        return null;
      }
    }

    //*****************************************************************
    // CommandFinished
    //
    // <comment>
    // Tidies up a finished command.
    //*****************************************************************
    public void CommandFinished(int commandID)
    {
      try
      {
        // Hashtable.Remove does nothing for an absent id, so a second call, or a call for an id
        // whose CommandStart failed, has no effect; until this runs, the static table keeps the
        // command and its parameters referenced.
        commandList.Remove( commandID );
      }
      catch(Exception e)
      {
        Logging.LogError("CommandHandler:CommandFinished Exception! {0}", e.ToString());
      }
    }

    //*****************************************************************
    // FactoryCreateCommand
    //
    // <<comment>
    // <param name="command>.
    // returns a newly created command handler.
    //*****************************************************************
    public Command FactoryCreateCommand(CommandType command)
    {
      // Every value above 1000 goes to AsyncCommands without reaching the switch: a CommandType of
      // 1001 becomes AsyncCommands, while 1000 falls through to the switch below.
      if ( (int)command > 1000 )
      {
        return new AsyncCommands(command);
      } else
      { 
        // Many types share one handler class, which receives the CommandType so it can branch on
        // it; every case that returns null, and the default, makes CommandStart log an exception
        // and register nothing.
        switch ( command )
        {
          case CommandType.eConnectCommand : return null;
          case CommandType.eGetClientIdent : return new GetClientIdent(command);
          
          case CommandType.eSetCacheLocation: return new SetCacheLocation();
          case CommandType.eSetCacheSettings: return new SetCacheSettings();

          case CommandType.eStartPreSync : return new StartPreSync();
          case CommandType.eStartUserSession : return new StartUserSession(command);
          case CommandType.eStopUserSession : return new UserSessionCommands(command);

          case CommandType.eMacFUSE_CreateFile : return null;
          case CommandType.eMacFUSE_CloseFile : return null;
          case CommandType.eMacFUSE_OpenFile : return null;
          case CommandType.eMacFUSE_ReadFile : return null;
          case CommandType.eMacFUSE_WriteFile : return null;
          case CommandType.eMacFUSE_WriteOnlineFile : return null;
          case CommandType.eMacFUSE_DeleteFile : return null;
          case CommandType.eMacFUSE_MoveFile : return null;
  
          case CommandType.eIsDownloadsPaused : return new UserSessionCommands(command);
          case CommandType.eIsUploadsPaused : return new UserSessionCommands(command);
          case CommandType.eIsBackupsPaused : return new UserSessionCommands(command);

          case CommandType.ePauseResumeDownloads : return new UserSessionCommands(command);
          case CommandType.ePauseResumeUploads : return new UserSessionCommands(command);
          case CommandType.ePauseResumeBackups : return new UserSessionCommands(command);
  
          case CommandType.eUpdateStatusMonitor : return new UICommands(command);

          case CommandType.eGetUpdateAccountURL : return new UserSessionCommands(command);
          case CommandType.eGetOptionsHelpURL: return new UserSessionCommands(command);
          case CommandType.eGetSecurityExplanationURL : return new UserSessionCommands(command);
  
          case CommandType.eSendProblemReport : return new UserSessionCommands(command);

          case CommandType.eStartMainAsync: return new UserSessionCommands(command);
          case CommandType.eMakeFilesOnline: return new UserSessionCommands(command);
          case CommandType.eMakeFilesLocal: return new UserSessionCommands(command);
          case CommandType.eDoOpenFileOperation: return new UserSessionCommands(command);
          case CommandType.eIsFileUploadable: return new FileCommands(command);
          case CommandType.eAbortTransfer: return new UserSessionCommands(command);
          
          case CommandType.eShareFiles: return new UserSessionCommands(command);
          case CommandType.eGetShareURLFormat: return new UserSessionCommands(command);
          case CommandType.eGetShareAddressBook: return new UserSessionCommands(command);
          case CommandType.eStopSharingFiles : return new UserSessionCommands(command);

          case CommandType.eAreAnyDirectoriesAlreadyBackedUp : return new GardaliaBackup(command);
          case CommandType.eAddBackupDirectories : return new GardaliaBackup(command);
          case CommandType.eCreateBackupSetProxy : return new GardaliaBackup(command);
          case CommandType.eBackupSetClearData : return new GardaliaBackup(command);
          case CommandType.eClearBackupSetProxy: return new GardaliaBackup(command);
          case CommandType.eBackupSetIsIncludedForBackup : return new GardaliaBackup(command);
          case CommandType.eBackupGetStatus: return new GardaliaBackup(command);

          case CommandType.eSHA256UpdateSize: return null;
          case CommandType.eSHA256HashFinished: return null;
          case CommandType.eBackupSetGetBackupRootPaths: return new GardaliaBackup(command);
          case CommandType.eBackupSetIncludePath: return new GardaliaBackup(command);
          case CommandType.eBackupSetExcludePath: return new GardaliaBackup(command);
          case CommandType.eBackupSetCommit: return new GardaliaBackup(command);
          
          case CommandType.eBackupWelcomeSetup : return new GardaliaBackup(command);
          
          case CommandType.eQueueForUpload : return new UserSessionCommands(command);
          
          case CommandType.eAccountUpgradeURL : return null;
          
          case CommandType.eGetClientIdentList : return new GetClientIdent(command);
          case CommandType.eGetClientIdentWithRemove : return new GetClientIdent(command);
          
          case CommandType.eGetWelcomeWebPortalURL : return null;
          
          case CommandType.eUpdateBandwidth : return new UserSessionCommands(command);
          
          case CommandType.eReloadPriority : return new UserSessionCommands(command);
          
          case CommandType.eGetOpenWebPortalURL : return new UserSessionCommands(command);
          case CommandType.eGetBUExclusionPagelURL : return new UserSessionCommands(command);
          
          case CommandType.eGetBackupUploadQueueSize : return null;
          case CommandType.eGetBackupUploadQueueItemAt : return null;
          case CommandType.eGetBriefcaseUploadQueueSize : return null;
          case CommandType.eGetBriefcaseUploadQueueItemAt : return null;
          case CommandType.eGetBriefcaseDownloadQueueSize : return null;
          case CommandType.eGetBriefcaseDownloadQueueItemAt : return null;
          
          case CommandType.eResolveConflict : return new UICommands(command);

          case CommandType.eBackupSetScheduledTime : return new GardaliaBackup(command);
          case CommandType.eGetScheduledBackupTimeHours : return new GardaliaBackup(command);
          case CommandType.eGetScheduledBackupTimeMinutes : return new GardaliaBackup(command);
          
          case CommandType.eMacFUSE_Lock : return null;
          case CommandType.eMacFUSE_Unlock : return null;
          
          case CommandType.eNewClientIdentRequired : return null;
          case CommandType.eIntegrityCheckRequired : return null;
          
          case CommandType.eUpdateP2PState : return new UserSessionCommands(command);
          case CommandType.eP2PChangePeerEnabledState : return new UserSessionCommands(command);
          case CommandType.eGetLanTransferQueueSize : return new UserSessionCommands(command);
          case CommandType.eGetLanTransferQueueItemAt : return null;
          
          case CommandType.eGetBackupComputerList : return new RestoreCommand(command);
          case CommandType.eGetBackupComputerDirectoryListing : return new RestoreCommand(command);
      
          case CommandType.eRestoreManagerSetShowDeleted : return new RestoreCommand(command);
          case CommandType.eRestoreItem : return new RestoreCommand(command);
          
          case CommandType.eUpdateShareInfo : return new UserSessionCommands(command);
          
          case CommandType.eRestoreFolder : return new RestoreCommand(command);


          case CommandType.eRestoreReportCount : return new RestoreCommand(command);
          case CommandType.eRestoreReportItemAtIndex : return new RestoreCommand(command);
          case CommandType.eRestoreHandleFileConflict : return new RestoreCommand(command); 
          case CommandType.eRestoreHandleFileError : return new RestoreCommand(command); 
          case CommandType.eHandleRestoreCancel : return new RestoreCommand(command); 
          case CommandType.eRestoreGetFileVersions : return new RestoreCommand(command);
          case CommandType.eRestoreReportStatistics : return new RestoreCommand(command);
          
          case CommandType.eHandleMigratorEvent : return new StartUserSession(command);
          
          case CommandType.eBriefcaseContentsOfDirectory : return null; 
          case CommandType.eBriefcaseFileAttributes : return null;
          case CommandType.eBriefcaseSetFileAttributes : return null;
          
          case CommandType.eRestoreCheckCredentials : return new RestoreCommand(command);
            
          case CommandType.eBackupGetWatchStatus : return new GardaliaBackup(command);

          case CommandType.eBackupGetRTSState : return new GardaliaBackup(command);
          case CommandType.eBackupSetRTSState : return new GardaliaBackup(command);
          case CommandType.eBackupRunManualScan : return new GardaliaBackup(command);

          case CommandType.eBackupSetExcludedExts : return new GardaliaBackup(command);
          case CommandType.eBackupGetExcludedExts : return new GardaliaBackup(command);

          case CommandType.eBriefcaseGetFileStatus : return null; 

          case CommandType.eWelcomeShowOptions : return null;
          case CommandType.eWelcomeNoPresync : return null;
          case CommandType.eWelcomeFinished : return null;

          case CommandType.eGetTeamFoldersCount : return new GetTeamFolderCount();

          case CommandType.eUpdateBusinessShareInfo : return new UserSessionCommands(command);
          case CommandType.eCreateBusinessShare : return new UserSessionCommands(command);
          case CommandType.eGetFolderIcon : return new UserSessionCommands(command);
          case CommandType.eAddFileComment : return new UserSessionCommands(command);
          case CommandType.eRemoveFileComment : return new UserSessionCommands(command);
          case CommandType.eRetrieveFileComments : return new UserSessionCommands(command);
          case CommandType.eGetBackupScanSettings : return new GardaliaBackup(command);
          case CommandType.eSetBackupScanSettings : return new GardaliaBackup(command);
            
          case CommandType.eRetrieveNasSettings : return new GardaliaBackup(command);
          case CommandType.eUpdateNasCount : return new GardaliaBackup(command);
          case CommandType.eSetServerForNas : return new GardaliaBackup(command);
          case CommandType.eGetServerForNas : return new GardaliaBackup(command);
          case CommandType.eGetSettingsURLForWelcome : return null;
          case CommandType.eBackupSetGetBackupExclusions : return new GardaliaBackup(command);
          case CommandType.eBackupSetGetBackupInclusions : return new GardaliaBackup(command);
          case CommandType.eBackupSetGetBackupRootNodes : return new GardaliaBackup(command);
          case CommandType.eBackupSetRootNodePath : return new GardaliaBackup(command);
          case CommandType.eBackupIsServerExcluded : return new GardaliaBackup(command);
          case CommandType.eBackupGetExtensions : return new GardaliaBackup(command);
          case CommandType.eBackupSetExtensions : return new GardaliaBackup(command);
          case CommandType.eEncryptBriefcaseChanged : return new UserSessionCommands(command);
          case CommandType.eGetCryptoRemaining:  return new UserSessionCommands(command);
          case CommandType.eUpdateRunningServices : return new UserSessionCommands(command);

          // Any CommandType not listed above, including enum members added later, also yields
          // null.
          default : return null;
        } 
      }
    }

    /// <summary>
    /// Static and wrapped by Hashtable.Synchronized, which locks each individual Hashtable call;
    /// keys are boxed int ids and values are Command objects.
    /// </summary>
    static Hashtable commandList = Hashtable.Synchronized(new Hashtable());
  }

  /// <summary>
  /// Base type for every command the factory creates: it collects named parameters and supplies
  /// fallback Execute methods that log an error, so a subclass overrides only the response kinds it
  /// supports.
  /// </summary>
  public class Command
  {
    public Command()
    {
      // Created here so that AddParameter works straight after construction.
      parameters = new Hashtable();
    }

    public void AddParameter(string key, object value)
    {
      // Unlike the indexer, Add rejects a key that is already present, throwing ArgumentException.
      parameters.Add(key, value);
    }

    public virtual int Execute()
    {
      Logging.LogError("Command: Execute failed (no override available)");
      // 1 means no override exists; CommandHandler.CommandExecute returns 0 only when an exception
      // is thrown.
      return 1;
    }

    public virtual string ExecuteStringResponse()
    {
      Logging.LogError("Command: ExecuteStringResponse failed (no override available)");
      // Returns the literal Unimplemented rather than an empty string, unlike the CommandHandler
      // failure path.
      return "Unimplemented";
    }

    public virtual string[] ExecuteArrayResponse()
    {
      Logging.LogError("Command: ExecuteArrayResponse failed (no override available)");
      return null;
    }

    public virtual Object ExecuteObjectResponse()
    {
      Logging.LogError("Command: ExecuteObjectResponse failed (no override available)");
      return null;
    }
		
    /// <summary>
    /// CommandHandler.CommandStart sets this after construction, replacing whatever the subclass
    /// constructor stored.
    /// </summary>
    public CommandType command;
    public int commandID;  // This recives a command id which is used in the response functions to send data back to the correct queue
    /// <summary>
    /// Filled only through AddParameter: keys are the caller's names, and values are whatever
    /// objects the setters passed, with numbers and IntPtr boxed.
    /// </summary>
    public Hashtable parameters;    
  }
}
