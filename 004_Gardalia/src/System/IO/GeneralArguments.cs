/*
 * Declares the data types of a file watcher. ldkevent is a struct with sequential layout for
 * passing to native code, and its Dispose frees the unmanaged udata block. ldKeventFileData
 * records an entry's access and write times. ldKeventData groups a watcher's directory, mask,
 * options and entry table. LDNullFileWatcher is a watcher that does nothing, used when watching is
 * not enabled.
 */
#pragma warning disable 1591

namespace System.IO
{
	using System;
	using System.Collections;
	using System.Runtime.InteropServices;
	using System.Security;
	using System.Security.Permissions;

	// Poorly named struct to avoid name conflict :(
	[StructLayout(LayoutKind.Sequential)]
	internal struct ldkevent : IDisposable
	{
		public IntPtr ident;
		public short filter;
		public ushort flags;
		public uint fflags;
		public IntPtr data;
		public IntPtr udata;

		public void Dispose()
		{
			// A zero udata means nothing was allocated, so nothing is freed.
			if (udata != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(udata);
			}
		}
	}

	internal class ldKeventFileData
	{
		public FileSystemInfo fsi;
		public DateTime LastAccessTime;
		public DateTime LastWriteTime;

		public ldKeventFileData(FileSystemInfo fsi, DateTime LastAccessTime, DateTime LastWriteTime)
		{
			this.fsi = fsi;
			this.LastAccessTime = LastAccessTime;
			this.LastWriteTime = LastWriteTime;
		}
	}

	internal class ldKeventData
	{
		public LDFileSystemWatcher FSW;
		public string Directory;
		public string FileMask;
		public bool IncludeSubdirs;
		public bool Enabled;
		public Hashtable DirEntries;
		public ldkevent ev;
	}

	// This is a special file watcher,
	// that is used when the watcher isn't enabled
	internal class LDNullFileWatcher : ILDFileWatcher
	{
		static ILDFileWatcher instance;

		public LDNullFileWatcher()
		{
		}

		#region ILDFileWatcher Members

		public void StartDispatching(LDFileSystemWatcher fsw)
		{
		}

		public void StopDispatching(LDFileSystemWatcher fsw)
		{
		}

		/// <summary>
		/// Always returns true and creates the shared instance on first use.
		/// </summary>
		public static bool GetInstance(out ILDFileWatcher watcher)
		{
			if (instance != null)
			{
				watcher = instance;
				return true;
			}
			else
			{
				instance = watcher = new LDNullFileWatcher();
                return true;
			}
		}

		#endregion
	}

}
