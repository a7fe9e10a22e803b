/*
 * Returns the team folder count from Startup as the command's integer result.
 */
namespace Gardalia.Mac {
    public class GetTeamFolderCount : Command {
        public GetTeamFolderCount() {

        }

        public override int Execute() {
            return LanveVan.Startup.welcome_GetTeamFolderCount();
        }
    }
}
