namespace Gardalia.Exceptions
{
    /// <summary>
    /// Derives from System.Exception, so handlers that catch only GardaliaException miss it.
    /// </summary>
    public class InvalidDataException : System.Exception
    {
        public InvalidDataException() : base()
        {
        }
    }
}//END NS
