/*
 * Parameterless GardaliaException subtype holding no fields of its own.
 */
namespace Gardalia.Exceptions
{
    public class NotPublicShareException : GardaliaException
    {
        public NotPublicShareException() : base() { }
    }
}//END NS
