/*
 * Bare GardaliaException subtype with a single parameterless constructor.
 */
namespace Gardalia.Exceptions
{
    public class PluginNotActiveException : GardaliaException
    {
        public PluginNotActiveException() : base() { }
    }
}//END NS
