/*
 * Dispatches UI commands by the type fixed at construction, forwarding a status monitor update to
 * startup's timer update. Every path returns 0.
 */
namespace Gardalia.Mac {
    public class UICommands : Command {
        private CommandType commandType;
        
        public UICommands(CommandType type) {
            commandType = type;
        }
        
        public override int Execute()
        {
            switch (this.commandType)
            {
                case CommandType.eUpdateStatusMonitor:
                    UpdateStatusMonitor();
                    break;
                case CommandType.eResolveConflict:
                    ResolveConflict();
                    break;
            }
            
            return 0;
        }
        
        /// <summary>
        /// Forwards directly to startup's status monitor timer update.
        /// </summary>
        public void UpdateStatusMonitor()
        {
            LanveVan.Startup.StatusMonitorTimerUpdate();
        }
        
        public void ResolveConflict()
        {
        }
    }
}
