/*
 * Builder menu item that takes the game's ThunderJack weapon settings and creates a ThunderJack
 * module by loading its composite content.
 */
namespace WarCrawlers.Actors.Builder
{
    using Bismuth.Framework;

    using WarCrawlers.Actors.Weapons;

    public class ThunderJackMenuItem : ModuleMenuItem
    {
        public override void Initialize()
        {
            this.Settings = Game.Weapons.ThunderJack;

            base.Initialize();
        }

        public override Module CreateModule()
        {
            return Game.ContentManager.Load<ThunderJack>("Composites/Weapons/ThunderJack", true);
        }
    }
}
