/*
 * GardaliaException subtype built only with the parameterless base constructor, no message.
 */
namespace Gardalia.Exceptions
{
    public class DataLockedException : GardaliaException
    {
        public DataLockedException() : base() { }
    }
}//END NS
