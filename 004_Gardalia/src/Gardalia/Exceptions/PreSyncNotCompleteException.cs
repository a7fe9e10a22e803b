/*
 * Parameterless GardaliaException subtype; handlers recognise it by type alone.
 */
namespace Gardalia.Exceptions
{
    public class PreSyncNotCompleteException : GardaliaException
    {
        public PreSyncNotCompleteException() : base() { }
    }
}//END NS
