/*
 * GardaliaException subtype carrying no message or plugin details.
 */
namespace Gardalia.Exceptions
{
    public class PluginNotFoundException : GardaliaException
    {
        public PluginNotFoundException() : base() { }
    }
}//END NS
