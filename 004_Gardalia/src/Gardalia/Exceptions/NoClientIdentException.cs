/*
 * Bare GardaliaException subtype; only its type distinguishes it.
 */
namespace Gardalia.Exceptions
{
    public class NoClientIdentException : GardaliaException
    {
        public NoClientIdentException() : base() { }
    }
}//END NS
