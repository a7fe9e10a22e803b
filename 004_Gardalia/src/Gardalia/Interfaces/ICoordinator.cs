/*
 * Coordinates work on ids and paths: marking ids in use, taking read or write locks returned as
 * IPathLock objects (one overload with a millisecond timeout), querying where a path is in use,
 * unlocking, and aborting activity per path or overall.
 */
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
	public interface ICoordinator : ILogName
	{
		bool AllInterrupted { get; }

		void MarkInUseId(string id);

		bool IsIdInUse(string id);

		void UnmarkInUseId(string id);

		IPathLock CreateEmptyReaderLock();

		IPathLock LockPathForReading(string path);

		IPathLock LockPathForWriting(string path);

		IPathLock LockPathForWriting(string path, int timeoutInMilliseconds);

		bool IsPathLockedForWriting(string path);

		PathMatch WhereIsPathInUse(string path);

		void UnlockExactPath(string path);

		void UnlockPath(string path);

		bool AbortActivityForPath(string path);

		bool AbortAllActivity();
	}
}
