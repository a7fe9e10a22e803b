/*
 * Records a client-versus-server file conflict, with suggested names, the conflict type and the
 * client changes.
 */
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
	public interface IConflictManager
	{
		void AddConflict( ConflictFile clientFile, string clientnamesuggestion, ConflictFile serverFile, string servernamesuggestion, ConflictType type, Change[] clientChanges );
	}
}
