/*
 * Parameterless GardaliaException subtype; handlers distinguish it only by type.
 */
namespace Gardalia.Exceptions
{
    public class SubdomainInUseException : GardaliaException
    {
        public SubdomainInUseException() : base() { }
    }
}//END NS
