/*
 * Message-less GardaliaException subtype with a single parameterless constructor and no state.
 */
namespace Gardalia.Exceptions
{
    public class DownSyncFailedException : GardaliaException
    {
        public DownSyncFailedException() : base() { }
    }
}//END NS
