/*
 * GardaliaException subtype with no message or state, recognised by type.
 */
namespace Gardalia.Exceptions
{
    public class InheritedShareException : GardaliaException
    {
        public InheritedShareException() : base() { }
    }
}//END NS
