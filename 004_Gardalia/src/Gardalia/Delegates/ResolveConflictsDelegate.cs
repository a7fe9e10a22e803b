/*
 * Callback that is handed a list of conflicts to resolve.
 */
namespace Gardalia.Delegates
{
	using System.Collections.Generic;
	using Gardalia.Objects;

	public delegate void ResolveConflictsDelegate(List<Conflict> conflicts);
}
