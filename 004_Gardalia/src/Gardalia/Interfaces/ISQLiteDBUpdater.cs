namespace Gardalia.Interfaces
{
	//
	// Summary:
	//     Interface to define a sqlite2 to 3 upgrade object.
	public interface ISQLiteDBUpdater : IRunnable, ILogName
	{
		// Summary:
		//     Gets or sets the UI thread status handle.
		//
		// Value:
		//     The status.
		IFileProgress Status
		{
			// Progress handle updated while the upgrade runs.
			get;
			// Set before Start so progress has somewhere to go.
			set;
		}

		// Summary:
		//     Gets a value indicating whether the operation was successful.
		//
		// Value:
		//     true if success; otherwise, false.
		bool Success
		{
			// Read only after OnComplete.
			get;
		}
	}
}
