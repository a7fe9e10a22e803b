/*
 * Bare GardaliaException subtype; its only constructor passes nothing to the base.
 */
namespace Gardalia.Exceptions
{
    public class CommunicationException : GardaliaException
    {
        public CommunicationException() : base() { }
    }
}//END NS
