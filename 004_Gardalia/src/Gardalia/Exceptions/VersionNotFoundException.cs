/*
 * Bare GardaliaException subtype; it has a single parameterless constructor.
 */
namespace Gardalia.Exceptions
{
    public class VersionNotFoundException : GardaliaException
    {
        public VersionNotFoundException() : base() { }
    }
}//END NS
