/*
 * Starts the pre-sync step for the welcome flow's root id through startup, then returns 0.
 */
namespace Gardalia.Mac {
    public class StartPreSync: Command {
        public StartPreSync() {
        }
        
        public override int Execute()
        {
            LanveVan.Startup.welcome_OnStartPreSync(LanveVan.Startup.Welcome.RootId);      
            
            int retVal=0;
            return retVal;
        }
    }
}
