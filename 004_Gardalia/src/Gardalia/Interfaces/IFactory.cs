namespace Gardalia.Interfaces
{
	using System;
	using Gardalia.Objects;
	using Version = System.Version;

	/// <summary>
	/// Factory to produce files specific to the platform.
	/// </summary>
	public interface IFactory
	{
		/// <summary>
		/// Each handler is created for the given user session.
		/// </summary>
		IMetaDataHandler GetMetadataHandler(IUserSession session);

		IDownloadHandler GetDownloadHandler(IUserSession session);

		/// <summary>
		/// The application version is passed in as well.
		/// </summary>
		ISynchronisationHandler GetSynchronisationHandler(IUserSession session, Version appVersion);

		/// <summary>
		/// Takes a configuration even though the parameter is named session.
		/// </summary>
		ILogger GetLogger(IConfiguration session, Version appVersion);

		/// <summary>
		/// An overload that takes a username selects that user's configuration.
		/// </summary>
		IConfiguration GetConfiguration();

		IConfiguration GetConfiguration(string username);

		/// <summary>
		/// The overloads differ by whether they take a name and a null DACL.
		/// </summary>
		IWaitObject GetWaitObject(bool initialState, bool autoReset, string eventName, bool useNullDacl);

		IWaitObject GetWaitObject(bool initialState, bool autoReset);

		IWaitObject GetWaitObject(bool initialState);

		/// <summary>
		/// Returns the snapshot manager.
		/// </summary>
		ISnapshotManager GetSnapshotManager();

		/// <summary>
		/// Gets the brand id for the current application
		/// </summary>
		int ApplicationBrandID { get; }

		/// <summary>
		/// Gets the type of client this is for the current platform
		/// </summary>
		ClientType ClientType { get; }

		/// <summary>
		/// More services for a session, such as system tools, IPC, the filesystem and the tray
		/// icon.
		/// </summary>
		ISystemTools GetSystemTools(IUserSession session);

		/// <summary>
		/// Does not take a session.
		/// </summary>
		ILocalisationManager GetLocalisationManager();

		IIPCResponders GetIPCResponder(IUserSession userSession);

		IFilesystem GetFilesystem(IUserSession userSession);

		/// <summary>
		/// Also takes the service used by the tray icon.
		/// </summary>
		ITaskTrayIcon GetTrayIcon(IUserSession userSession, ITaskTrayIconService trayIconService);

		/// <summary>
		/// Returns the service behind the shell file actions.
		/// </summary>
		IBriefcaseFilesService GetBriefcaseFilesService(IUserSession userSession);
	}
}
