using System;
using Gardalia.Interfaces;
using Gardalia.Mac;
using Gardalia.Mac.Factory;
using Gardalia.Objects;
using MacClient;
using Version = System.Version;

namespace LanveVan
{
	/// <summary>
	/// The client's bootstrap, driven by the native application through Facade and the commands:
	/// MainAsyncStart builds the factory, the UI controller and the welcome (log-in, client ident,
	/// cache) over the server the host names; the user session starts once the welcome is done, and
	/// the restore manager when a restore command first needs it.
	/// </summary>
	public static class Startup
	{
		private static IFactory _factory;

		private static string _briefcaseRootId;

		public static IUserSession UserSession { get; private set; }

		internal static UIController UIController { get; private set; }

		public static Welcome Welcome { get; private set; }

		public static RestoreManager RestoreManager { get; private set; }

		/// <summary>
		/// The version the client reports to the server, the version of this library.
		/// </summary>
		public static Version AppVersion
		{
			get { return typeof(Startup).Assembly.GetName().Version; }
		}

		public static void MainAsyncStart()
		{
			_factory = new MacFactory();
			UIController = new UIController();
			Welcome = new Welcome(Configuration.StaticServerAddress, _factory);
			Welcome.OnStartPreSync += welcome_OnStartPreSync;
			Welcome.OnSetBriefcaseRootId += welcome_OnSetBriefcaseRootId;
			Welcome.OnGetTeamFolderCount += welcome_GetTeamFolderCount;
			Welcome.OnQuit += Stop;
		}

		public static int VerifyUserAndPassword(string username, string password)
		{
			return (int)Welcome.VerifyAccount(username, password);
		}

		public static int VerifyAccount(string username, string password, out AccountStatus accountStatus, out AccountType accountType)
		{
			return (int)Welcome.VerifyAccount(username, password, out accountStatus, out accountType);
		}

		public static ClientIdentResponse GetClientIdent(string machineName, Client takeOverIdent)
		{
			return Welcome.GetClientIdent(machineName, takeOverIdent);
		}

		public static void SetCacheLocation(string location)
		{
			Welcome.SetCacheLocation(location);
		}

		public static void SetCacheSettings(int cacheOption)
		{
			Welcome.SetCacheSettings(cacheOption);
		}

		public static string VerifyAccountUpgradeURL()
		{
			return Welcome.VerifyAccountUpgradeURL();
		}

		public static string GetWelcomeWebPortalURL()
		{
			return Welcome.GetWebPortalURL();
		}

		/// <summary>
		/// The team folders the running session knows; none before it starts.
		/// </summary>
		public static int welcome_GetTeamFolderCount()
		{
			return UserSession == null ? 0 : UserSession.MetadataHandler.GetTeamFolderCount();
		}

		/// <summary>
		/// The welcome hands on the account's briefcase root when it finishes; a session already
		/// running takes it at once, a later one when it starts.
		/// </summary>
		private static void welcome_OnSetBriefcaseRootId(string rootId)
		{
			_briefcaseRootId = rootId;
			if (UserSession != null && rootId != null)
				UserSession.MetadataHandler.SetBriefcaseRootId(rootId);
		}

		public static void welcome_OnStartPreSync(string rootId)
		{
			welcome_OnSetBriefcaseRootId(rootId);
			StartUserSession(false, false);
			UserSession.SynchronisationHandler.StartPreSync(new MacPreSyncPanel());
		}

		/// <summary>
		/// Starts the session of the last user who logged in, once; an integrity check is started
		/// with it when asked for or when the welcome found one needed.
		/// </summary>
		public static void StartUserSession(bool runIntegrityCheck, bool forBackup)
		{
			if (UserSession != null)
				return;

			Logging.LogNormal("Startup.StartUserSession (backup {0})", forBackup);
			IConfiguration config = _factory.GetConfiguration(Configuration.LastUsedUserName);
			var session = new Gardalia.UserSession.UserSession(_factory, config, AppVersion);
			session.Start();
			if (UIController != null)
				session.SynchronisationHandler.AssignStatusEvents(UIController.StatusDialog);
			UserSession = session;

			if (_briefcaseRootId != null)
				session.MetadataHandler.SetBriefcaseRootId(_briefcaseRootId);
			if (runIntegrityCheck || (Welcome != null && Welcome.Integrity))
				session.RestartIntegrity();
		}

		public static void StartUserSessionForBackup()
		{
			StartUserSession(false, true);
		}

		public static void HandleMigratorEvent(int eventType)
		{
			Logging.LogNormal("Startup.HandleMigratorEvent {0}", eventType);
		}

		public static void StartRestoreManager()
		{
			RestoreManager = new RestoreManager(_factory.GetSystemTools(UserSession), new RestoreLogger());
		}

		public static void StatusMonitorTimerUpdate()
		{
			if (UIController != null)
				UIController.StatusDialog.Timer_Tick();
		}

		/// <summary>
		/// Stops the session; the native side is told by the command that asked.
		/// </summary>
		public static void Stop()
		{
			IUserSession session = UserSession;
			UserSession = null;
			if (session == null)
				return;
			if (UIController != null)
				session.SynchronisationHandler.RemoveStatusEvents(UIController.StatusDialog);
			session.Stop();
		}
	}
}
