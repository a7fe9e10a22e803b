/*
 * Briefcase file actions chosen by path: options, comments, opening or storing locally, keeping
 * online, uploading and sharing, with two settable callbacks that focus the download or upload
 * window for a transfer.
 */
namespace Gardalia.Interfaces
{
	using System;
	using System.Collections.Generic;

	public interface IBriefcaseFilesService
	{
		Action<IDataTransferObject> FocusDownloadWindow { get; set; }

		Action<IDataTransferObject> FocusUploadWindow { get; set; }

		void ShowFileOptions(IEnumerable<string> paths);

		void OpenFilesLocally(IEnumerable<string> paths);

		void StoreFilesLocally(IEnumerable<string> paths);

		void KeepFilesOnline(IEnumerable<string> paths);

		/// <summary>
		/// Unlike the batch actions, upload and share each take one path.
		/// </summary>
		void UploadImmediately(string path);

		void ShareFile(string path);

		void ShowFileComments(IEnumerable<string> paths);
	}
}
