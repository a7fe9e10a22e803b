using Gardalia.Interfaces;
using Gardalia.Objects;
using MacClient;
using MacClient.MacWrappers;
using Version = System.Version;

namespace Gardalia.Mac.Factory
{
	/// <summary>
	/// The Mac platform's factory: settings through the native application, its wait objects,
	/// system tools and tray icon, and the null adapters for what the Mac client does without
	/// (snapshots, IPC). Session parts come from the shared core.
	/// </summary>
	public class MacFactory : IFactory
	{
		public IMetaDataHandler GetMetadataHandler(IUserSession session)
		{
			return new Gardalia.Factory.Windows.Metadata.SQLite.SQLiteMetaHandler(session);
		}

		public IDownloadHandler GetDownloadHandler(IUserSession session)
		{
			return new Gardalia.UserSession.DownloadHandler(session);
		}

		public ISynchronisationHandler GetSynchronisationHandler(IUserSession session, Version appVersion)
		{
			return new Gardalia.Synchronisation.SynchronisationHandler(session, appVersion);
		}

		public ILogger GetLogger(IConfiguration session, Version appVersion)
		{
			return new Gardalia.UserSession.Logger(session);
		}

		public IConfiguration GetConfiguration()
		{
			return new Configuration();
		}

		public IConfiguration GetConfiguration(string username)
		{
			return new Configuration(username);
		}

		public IWaitObject GetWaitObject(bool initialState, bool autoReset, string eventName, bool useNullDacl)
		{
			return new WaitObject(initialState, autoReset, eventName, useNullDacl);
		}

		public IWaitObject GetWaitObject(bool initialState, bool autoReset)
		{
			return new WaitObject(initialState, autoReset);
		}

		public IWaitObject GetWaitObject(bool initialState)
		{
			return new WaitObject(initialState);
		}

		public ISnapshotManager GetSnapshotManager()
		{
			return new NullSnapshotManager();
		}

		/// <summary>
		/// 0: the client takes accounts of every brand.
		/// </summary>
		public int ApplicationBrandID
		{
			get { return 0; }
		}

		public ClientType ClientType
		{
			get { return ClientType.MacDesktop; }
		}

		public ISystemTools GetSystemTools(IUserSession session)
		{
			return new SystemTools(session == null ? null : session.FileSystem);
		}

		/// <summary>
		/// The native application localises its own text.
		/// </summary>
		public ILocalisationManager GetLocalisationManager()
		{
			return null;
		}

		public IIPCResponders GetIPCResponder(IUserSession userSession)
		{
			return new NullIPCResponder();
		}

		/// <summary>
		/// The native application mounts the drive and calls the file system through Facade.
		/// </summary>
		public IFilesystem GetFilesystem(IUserSession userSession)
		{
			return null;
		}

		public ITaskTrayIcon GetTrayIcon(IUserSession userSession, ITaskTrayIconService trayIconService)
		{
			return new TaskTrayIcon(trayIconService);
		}

		/// <summary>
		/// The native application offers the file actions itself (commands eMakeFilesOnline …).
		/// </summary>
		public IBriefcaseFilesService GetBriefcaseFilesService(IUserSession userSession)
		{
			return null;
		}
	}
}
