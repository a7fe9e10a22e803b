/*
 * Returns transfers for a requested count, with the overall total through an out parameter.
 */
using System.Collections.Generic;

namespace Gardalia.Delegates
{
	public delegate List<IDataTransferObject> GetTopTransferObjectsDelegate( int count, out int total );
}
