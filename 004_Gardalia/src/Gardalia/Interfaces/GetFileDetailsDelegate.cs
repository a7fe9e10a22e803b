namespace Gardalia.Interfaces
{
	using Gardalia.Objects;

	/// <summary>
	/// Method to get full information about a specified file.
	/// </summary>
	/// <param name="fileid">Identifier of the file to get information for</param>
	/// <returns>File details or null if file does not exist</returns>
	public delegate Gardalia.Objects.File GetFileDetailsDelegate(string fileid);
}
