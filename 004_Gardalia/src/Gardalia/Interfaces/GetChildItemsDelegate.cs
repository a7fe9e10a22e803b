namespace Gardalia.Interfaces
{
	using System.Collections.Generic;

	/// <summary>
	/// Method to return from a map function to recursively map child items (e.g. a directory structure).
	/// </summary>
	/// <param name="fileid">Id of file to iterate child items for.</param>
	/// <returns>List of FileId objects representing child items.</returns>
	public delegate IEnumerable<Gardalia.Objects.FileId> GetChildItemsDelegate(string fileid);
}
