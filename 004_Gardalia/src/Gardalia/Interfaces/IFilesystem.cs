/*
 * Runnable, disposable filesystem that exposes its drive letter and whether it can start, waits
 * for unmount, receives path change notifications, releases unused files and normalizes names.
 */
using System;

namespace Gardalia.Interfaces
{
	public interface IFilesystem : IRunnable, IDisposable
	{
		string DriveLetter { get; }

		bool CanStart { get; }

		void WaitForUnmount();

		void NotifyFileChanged(string path);

		void NotifyFileAdded(string path);

		void NotifyFileRemoved(string path);

		void NotifyFileMoved(string oldname, string newname);

		void ReleaseUnusedFiles();

		void UpdateDriveLetter();

		string NormalizeFilename(string filename);
	}
}
