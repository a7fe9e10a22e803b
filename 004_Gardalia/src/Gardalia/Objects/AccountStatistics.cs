/*
 * Declares an empty class whose constructor holds no state.
 */
using Gardalia.Objects.Backup;
using Gardalia.Objects.Transfers;

namespace Gardalia.Objects
{
	public class AccountStatistics
	{
		
		public AccountStatistics()
		{
			
		}
	}
}
