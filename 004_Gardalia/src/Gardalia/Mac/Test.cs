/*
 * Only logs that it ran and returns 0, with no other effect.
 */
namespace Gardalia.Mac {
    public class Test: Command {
        public Test() {
        }
        
        public override int Execute()
        {
            Logging.LogNormal("Test Execute");
            
            int retVal = 0;
            return retVal;
        }
    }
}
