/*
 * Handles two startup commands selected at construction: starting a user session, or passing an
 * integer migrator event type on to startup. Both return 0, as does any other type.
 */
namespace Gardalia.Mac {
    public class StartUserSession: Command {
        private CommandType commandType;

        public StartUserSession(CommandType type) 
        {
            commandType = type;
        }

        public override int Execute()
        {
            switch (this.commandType) {
            case CommandType.eStartUserSession:
                LanveVan.Startup.StartUserSession(false, false);
                break;
            case CommandType.eHandleMigratorEvent:
                // The event type is unboxed as int and passed through unchanged.
                int eventType = (int)parameters["type"];
                LanveVan.Startup.HandleMigratorEvent(eventType);
                break;
            }
            
            return 0;
        }
    }
}
