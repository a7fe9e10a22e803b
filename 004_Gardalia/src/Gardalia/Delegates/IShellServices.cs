namespace Gardalia.Delegates
{
	/// <summary>
	/// Delegate for checking if a path currently exists on the system
	/// </summary>
	public delegate bool CheckPathIsValidDelegate(string path);

	/// <summary>
	/// Event handler for addng a comment to a file
	/// </summary>
	public delegate bool AddFileCommentEventHandler(object sender, Gardalia.Objects.GardaliaFileData fileData, out Gardalia.Objects.FileComment newcomment);

	/// <summary>
	/// Event handler for removing a comment from a file
	/// </summary>
	public delegate bool DeleteFileCommentEventHandler(object sender, Gardalia.Objects.GardaliaFileData fileData, int commentId);

	/// <summary>
	/// Event handler for sharing a file
	/// </summary>
	public delegate Gardalia.Objects.SharedFile[] ShareFilesEvent(Gardalia.Objects.GardaliaFileData[] files, ShareType type, string[] addresses, string personalmessage, bool storeAddresses);
}
