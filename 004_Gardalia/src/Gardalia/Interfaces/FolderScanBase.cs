/*
 * Abstract base for folder scanners: subclasses supply SyncScanImpl and ScanImpl, and the public
 * SyncScan and Scan wrappers run them with shared error handling. The constructor stores the
 * context, session and a default recursion flag; SyncScan always uses the stored flag, while Scan
 * takes one per call. Failures are logged through the session, so it must be non-null for the
 * handlers to work.
 */
using System.Diagnostics;
using Gardalia.Objects;
using System;
using System.Collections.Generic;

namespace Gardalia.Interfaces
{
     public abstract class FolderScanBase
     {
         public enum ExclusionPolicy
         {
             CascadeAlways,
             CascadeExcluded,
             DontCascade
         }
         
         protected ScanContext _context;
         protected IUserSession _userSession;
         protected bool _recurseSubFolders;
         [DebuggerBrowsable(DebuggerBrowsableState.Never)]
         private bool _rebuildqueues;
         public FolderScanBase(ScanContext context, IUserSession session, bool RecurseSubFolders)
         {
             _context = context;
             _userSession = session;
             _recurseSubFolders = RecurseSubFolders;
         }

         public bool RebuildQueues
         {
             get { return _rebuildqueues; }
             set { _rebuildqueues = value; }
         }

         /// <summary>
         /// Subclass hook doing the actual sync scan; SyncScan returns its int result unchanged.
         /// </summary>
         public abstract int SyncScanImpl(string path, GardaliaFileData parent, bool recurseSubFolders);

         /// <summary>
         /// UnauthorizedAccessException yields 0. Any other exception is logged with its stack
         /// trace, then SyncScanImpl is called once more with the same arguments, and an exception
         /// from that second call reaches the caller.
         /// </summary>
         public int SyncScan(string path, GardaliaFileData parent)
         {
             try
             {
                 return SyncScanImpl(path, parent, _recurseSubFolders);
             }
             catch (UnauthorizedAccessException)
             {
                 return 0;
             }
             catch (Exception e)
             {
                 Log("Caught exception while scanning: {0}. {1}, retrying a level up",new string[]{ path, e.Message} );
                 DebugLog(e.StackTrace);
                 return SyncScanImpl(path, parent, _recurseSubFolders);
             }
         }

         /// <summary>
         /// Public entry that passes no meta entities and createAlways false to the protected
         /// overload.
         /// </summary>
         public int Scan(string path, GardaliaFileData parent, bool recurseSubFolders)
         {
             return Scan(path, parent, null, false, recurseSubFolders);
         }

         protected abstract int ScanImpl(string path, GardaliaFileData parent, Dictionary<string, string> metaEntities,
                                           bool createAlways, bool recurseSubFolders);

         /// <summary>
         /// Same handling as SyncScan: access denied gives 0, and other failures are logged before
         /// one identical retry of ScanImpl.
         /// </summary>
         protected int Scan(string path, GardaliaFileData parent, Dictionary<string, string> metaEntities, bool createAlways, bool recurseSubFolders)
         {
             try
             {
                 return ScanImpl(path, parent, metaEntities, createAlways, recurseSubFolders);
             }
             catch (UnauthorizedAccessException)
             {
                 return 0;
             }
             catch (Exception e)
             {
                 Log("Caught exception while scanning: {0}. {1}, retrying a level up",new string[] { path, e.Message });
                 DebugLog(e.StackTrace);
                 return ScanImpl(path, parent, metaEntities, createAlways, recurseSubFolders);
             }
         }
         /// <summary>
         /// Protected default that subclasses may change; nothing in this class reads it.
         /// </summary>
         protected ExclusionPolicy _exclusionPolicy = ExclusionPolicy.CascadeExcluded;
         /// <summary>
         /// Both helpers format the arguments and hand the text to the session's LogEvent, with the
         /// session as the first argument, so debug and normal messages are not distinguished here.
         /// </summary>
         protected void Log(string format, params string[] args)
         {
             _userSession.LogEvent(_userSession, string.Format(format, args));
         }

         protected void DebugLog(string format, params string[] args)
         {
             _userSession.LogEvent(_userSession, string.Format(format, args));
         }
     }
}
