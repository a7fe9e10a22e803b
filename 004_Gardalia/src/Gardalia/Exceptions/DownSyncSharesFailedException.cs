/*
 * GardaliaException subtype adding nothing to its base; handlers match on type.
 */
namespace Gardalia.Exceptions
{
    public class DownSyncSharesFailedException : GardaliaException
    {
        public DownSyncSharesFailedException() : base() { }
    }
}//END NS
