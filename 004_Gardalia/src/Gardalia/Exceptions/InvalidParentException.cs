/*
 * GardaliaException subtype with no message, fields or extra members.
 */
namespace Gardalia.Exceptions
{
    public class InvalidParentException: GardaliaException
    {
        public InvalidParentException() : base() { }
    }
}//END NS
