using System;

namespace BelleFen.Application
{
	/// <summary>
	/// The program's own work, started by ApplicationBase once the server connection and the
	/// registration are settled.
	/// </summary>
	public abstract class ApplicationCoreBase : IDisposable
	{
		/// <summary>
		/// The settings of the running application.
		/// </summary>
		public UI.Settings Settings
		{
			get { return ApplicationBase.Current.Settings; }
		}

		/// <summary>
		/// Maps the values of a settings file of an earlier version onto the current settings.
		/// </summary>
		protected internal virtual void OnLegacyImport(Progress progress, Connection connection, UI.Settings legacySettings)
		{
		}

		/// <summary>
		/// Fetches what the core needs from the server before the main loop starts.
		/// </summary>
		protected internal virtual void OnServerData(Progress progress, Connection connection)
		{
		}

		/// <summary>
		/// The core's work; the program ends when it returns.
		/// </summary>
		protected internal abstract void OnMainLoop(Connection connection);

		public virtual void Dispose()
		{
		}
	}
}
