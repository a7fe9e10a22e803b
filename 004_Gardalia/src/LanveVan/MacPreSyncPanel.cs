/*
 * Passes pre-sync progress to the native Facade: construction signals the start, counts are cast
 * to ulong, and Finished signals the end. UpdatePosition does nothing, and RetryFailure always
 * returns false.
 */
using Gardalia.Interfaces;
using Gardalia.Mac.Factory;
using Gardalia.Mac;

namespace LanveVan
{
	public class MacPreSyncPanel : IPreSyncPanel
	{
		public MacPreSyncPanel ()
		{
			Facade.PreSyncStarted();
		}
		
		#region IPreSyncPanel implementation

		public void SetTotal (int total)
		{
			Facade.PreSyncSetTotalItems((ulong)total);
		}

		public void CompleteItem (int remaining)
		{
			Facade.PreSyncItemCompleted((ulong)remaining);
		}

		public void UpdatePosition (int processed)
		{
		}

		public void Finished ()
		{
			Facade.PreSyncFinished();
		}

		public bool RetryFailure ()
		{
			return false;
		}
		
		#endregion
	}
}
