namespace Gardalia.Interfaces
{
	using System.Linq;
	using Gardalia.Objects;

	/// <summary>
	/// Used to perform mappings for different path style to Gardalia server file ids and back.
	/// </summary>
	public interface IFileMapping
	{
		/// <summary>
		/// Provide a physical path from a given server id.
		/// </summary>
		/// <param name="id">Gardalia server id to get a path for.</param>
		/// <returns>Full operating system path to the server item.</returns>
		string PathFromId(string id);

		/// <summary>
		/// Gets a Gardalia server id for a given path.
		/// </summary>
		/// <param name="path">Full path to get a server id for.</param>
		/// <returns>Gardalia Server item id.</returns>
		string IdFromPath(string path);
	}
}
