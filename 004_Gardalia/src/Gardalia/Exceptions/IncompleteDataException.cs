/*
 * Bare GardaliaException subtype built only through the parameterless base constructor.
 */
namespace Gardalia.Exceptions
{
    public class IncompleteDataException : GardaliaException
    {
        public IncompleteDataException() : base() { }
    }
}//END NS
