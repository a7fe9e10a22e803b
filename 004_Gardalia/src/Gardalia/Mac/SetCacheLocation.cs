/*
 * Passes the CacheLocation parameter's text to startup to set the cache location, then returns 0.
 */
namespace Gardalia.Mac {
    public class SetCacheLocation: Command {
        public SetCacheLocation() {
        }
        
        public override int Execute()
        {
            LanveVan.Startup.SetCacheLocation(parameters["CacheLocation"].ToString());
            int retVal=0;
            return retVal;
        }
    }
}
