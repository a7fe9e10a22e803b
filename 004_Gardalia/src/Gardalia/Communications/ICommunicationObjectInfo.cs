/*
 * Read-only view of a queued message with its identifier, display name and sync direction.
 */
namespace Gardalia.Communications
{
	using Gardalia.Objects;

	public interface ICommunicationObjectInfo
	{
		Message Message { get; }

		string UniqueIdentifier { get; }

		string DisplayName { get; }

		SyncDirection Direction { get; }
	}
}
