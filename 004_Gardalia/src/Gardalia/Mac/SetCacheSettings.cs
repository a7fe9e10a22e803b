/*
 * Passes the CacheOption parameter, which must be a boxed int, to startup's cache settings and
 * returns 0.
 */
namespace Gardalia.Mac {
    public class SetCacheSettings: Command {
        public SetCacheSettings() {
        }
        
        public override int Execute()
        {
            LanveVan.Startup.SetCacheSettings((int)parameters["CacheOption"]);
            int retVal=0;
            return retVal;
        }
    }
}
