/*
 * Callbacks for sync work: swapping an item for a new one with its first message, a transfer
 * server address, progress percent, status text and failure, plus request states.
 */
namespace Gardalia.Synchronisation
{
	public delegate void MorphItemDelegate(SyncObject newitem, Gardalia.Objects.Message initialmsg);
	public delegate void GotTransferServerDelegate(string server, int port);
	public delegate void UpdateProgressDelegate(int percent);
	public delegate void UpdateStatusDelegate(string status);
	public delegate void TransmissionFailedDelegate();
	
	public enum RequestState
	{
		Normal,
		GetExistingDetails,
		UpdateParent,
		CheckParent
	}
}
