using Gardalia.Objects;

namespace Gardalia.Delegates
{
	//Gets share info about the specified files.
	public delegate ShareDetails[] GetExistingShareInfoEvent( GardaliaFileData[] files );

	/// <summary>
	/// Returns the share details for a single file.
	/// </summary>
	public delegate BusinessShareDetails GetBusinessShareDetailsDelegate( GardaliaFileData fileData );
}
