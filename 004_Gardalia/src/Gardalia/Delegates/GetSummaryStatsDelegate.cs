namespace Gardalia.Delegates
{
	//Called to get stats about current operation.
	public delegate void GetSummaryStatsDelegate(out long backupUploadPosition, out long backupUploadTotal, out long briefcaseUploadPosition, out long briefcaseUploadTotal, out int uploadCount, out int downloadCount, out int backupCount, out int backupUploadCount, out SyncState backupState, out SyncState briefcaseState);
}
