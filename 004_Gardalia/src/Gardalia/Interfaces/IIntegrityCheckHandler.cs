using System;
using System.Collections.Generic;
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
	// Summary:
	//     Interface for an Integrity check handler.
	public interface IIntegrityCheckHandler
	{
		// Summary:
		//     Occurs when the current progress amount changes.
		event Action<int> OnUpdateProgress;

		//
		// Summary:
		//     Occurs when [on update status].
		event Action<string> OnUpdateStatus;

		// Summary:
		//     Occurs when a log entry is added.
		event Action<string> OnLogEvent;

		//
		// Summary:
		//     Occurs when [on set unknown progress].
		event Action<bool> OnSetUnknownProgress;

		//
		// Summary:
		//     Occurs when [on get file details].
		event GetFileDetailsDelegate OnGetFileDetails;

		//
		// Summary:
		//     Occurs when [on transmit update].
		event TransmitUpdateDelegate OnTransmitUpdate;

		//
		// Summary:
		//     Occurs when [on get child items].
		event GetChildItemsDelegate OnGetChildItems;

		//
		// Summary:
		//     Occurs when [on get resource string].
		event GetString<string> OnGetResourceString;

		
		/// <summary>
		/// Repairs gathered while the integrity check runs.
		/// </summary>
		List<IntegrityFix> Fixes { get; }

		// Summary:
		//     Gets the list of files deleted from the server during the integrity
		//     check.
		//
		// Value:
		//     The lost files.
		List<string> LostFiles { get; }

		// Summary:
		//     Gets a value indicating whether Integrity Check has initialised.
		//
		// Value:
		//     true if initialised; otherwise, false.
		bool Initialised { get; }

		// Summary:
		//     Gets a value indicating whether this <see cref="IIntegrityCheckHandler"/>
		//     was aborted.
		//
		// Value:
		//     true if aborted; otherwise, false.
		bool Aborted
		{
			// Once true, callers should stop feeding items to this handler.
			get;
		}

		//
		// Summary:
		//     Starts the integrity check.
		void StartIntegrityCheck();

		//
		// Summary:
		//     Prepares the server items to have their status checked against the local
		//     index.
		//
		// Parameters:
		//   filecount:
		void PrepareServerItems(int filecount);

		//
		// Summary:
		//     Records the specified file id.
		//
		// Parameters:
		//   file:
		void AddFileId(FileId file);

		//
		// Summary:
		//     Records the specified file id.
		//
		// Parameters:
		//   file:
		//
		//   uploaded:
		//
		//   rootid:
		void AddFileId(FileId file, bool uploaded, string rootid);

		//
		// Summary:
		//     Performs the integrity check.
		void PerformIntegrityCheck();

		/// <summary>
		/// Applies team folder permissions so that items under those roots are checked against
		/// them.
		/// </summary>
		void SetTeamFolderPermissions(List<TeamFolderMapping> mappings);

		// Summary:
		//     Gets the uploaded data ids.
		//
		// Returns:
		//     List of data ids.
		List<long> GetUploadedDataIds();

		// Summary:
		//     Sets the invalid data ids.
		//
		// Parameters:
		//   dataids:
		//     if set to a positive number, the value should be interpreted as an
		//     actual data id, otherwise, it should be interpreted as a bookmark
		//     value 'uploadstate'
		//
		// Returns:
		//     A  list of QuickSync items
		List<KeyValuePair<GardaliaFileData, long>> SetInvalidDataIds(List<long> dataids);
		// Summary:
		//     Aborts the Integrity Check Handler.
		void Abort();
	}
}
