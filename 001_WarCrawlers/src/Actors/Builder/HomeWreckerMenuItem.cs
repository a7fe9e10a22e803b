/*
 * Menu entry for the HomeWrecker weapon: Initialize takes its settings from
 * Game.Weapons.HomeWrecker before base setup, and CreateModule loads the HomeWrecker composite.
 */
namespace WarCrawlers.Actors.Builder
{
    public class HomeWreckerMenuItem : ModuleMenuItem
    {
        public override void Initialize()
        {
            Settings = Game.Weapons.HomeWrecker;
            base.Initialize();
        }

        public override Actors.Module CreateModule()
        {
            return Game.ContentManager.Load<WarCrawlers.Actors.Weapons.HomeWrecker>("Composites/Weapons/HomeWrecker", true);
        }
    }
}
