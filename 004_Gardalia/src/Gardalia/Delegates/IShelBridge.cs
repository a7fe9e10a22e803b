using Gardalia.Objects;

namespace Gardalia.Delegates
{
	using System.Security.Principal;
	using System.Security.Cryptography;
	using Gardalia.Factory;

	//Called to open the online file with Assassin.
	public delegate IDataTransferObject OpenOnlineFileDelegate( GardaliaFileData filedata, FileOpenOptions options, bool alwaysuseselection, out bool IsOffline );

	//Called to queue a file for upload to a specific location.
	public delegate void QueueForUpload( string[] paths, string location, bool deleteOriginals, bool cacheLocally, IFileProgress sender );

	/// <summary>
	/// Has the same signature as QueueForUpload, but it is a separate type and the two cannot be
	/// assigned to each other.
	/// </summary>
	public delegate void QueueForUploadDelegate( string[] paths, string location, bool deleteOriginals, bool cacheLocally, IFileProgress sender );

	/// <summary>
	/// Receives the share link as a string.
	/// </summary>
	public delegate void ShareLinkClinkedDelegate( string sharelink );

	/// <summary>
	/// Takes no arguments; it only signals that the wait state needs updating.
	/// </summary>
	public delegate void UpdateWaitStateDelegate();

    /// <summary>
    /// Opens the file described by filedata.
    /// </summary>
    public delegate void OpenFileDelegate(GardaliaFileData filedata);

    /// <summary>
    /// Starts a pre-sync from the root with the given id.
    /// </summary>
    public delegate void StartPreSyncWithRootDelegate( string RootId );
}
