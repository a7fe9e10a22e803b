/*
 * File watcher types: a dispatcher contract, change kinds numbered from 1, and a native time
 * struct.
 */
using System;
using Mono.Unix.Native;

namespace System.IO
{
	internal interface ILDFileWatcher {
		void StartDispatching(LDFileSystemWatcher fsw);
		void StopDispatching(LDFileSystemWatcher fsw);
	}

	internal enum LDFileAction {
		Added = 1,
		Removed,
		Modified,
		RenamedOldName,
		RenamedNewName
	}

	/// <summary>
	/// IntPtr fields follow the platform word size, matching native long fields.
	/// </summary>
	internal struct ldtimespec {
		public IntPtr tv_sec;
		public IntPtr tv_usec;
	}
}
