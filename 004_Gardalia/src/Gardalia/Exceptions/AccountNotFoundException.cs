/*
 * Message-less GardaliaException subtype with no fields, identified by its type alone.
 */
namespace Gardalia.Exceptions
{
    public class AccountNotFoundException : GardaliaException
    {
        public AccountNotFoundException() : base() { }
    }
}//END NS
