/*
 * Menu entry for the ACannon weapon: Initialize takes its settings from Game.Weapons.ACannon
 * before base setup, and CreateModule loads the ACannon composite.
 */
namespace WarCrawlers.Actors.Builder
{
    public class ACannonMenuItem : ModuleMenuItem
    {
        public override void Initialize()
        {
            Settings = Game.Weapons.ACannon;
            base.Initialize();
        }

        public override Actors.Module CreateModule()
        {
            return Game.ContentManager.Load<WarCrawlers.Actors.Weapons.ACannon>("Composites/Weapons/ACannon", true);
        }
    }
}
