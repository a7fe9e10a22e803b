/*
 * Message-less GardaliaException subtype; its only constructor forwards nothing.
 */
namespace Gardalia.Exceptions
{
    public class NoAlternativeNameException : GardaliaException
    {
        public NoAlternativeNameException() : base() { }
    }
}//END NS
