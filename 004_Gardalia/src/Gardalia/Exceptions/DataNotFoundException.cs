/*
 * Bare GardaliaException subtype carrying no message; only its type informs handlers.
 */
namespace Gardalia.Exceptions
{
    public class DataNotFoundException : GardaliaException
    {
        public DataNotFoundException() : base() { }
    }
}//END NS
