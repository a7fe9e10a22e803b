/*
 * Builder menu entry whose settings come from the game's TheWeasel weapon settings before base
 * initialization. Each CreateModule call loads the TheWeasel composite from content.
 */
using Bismuth.Framework.Composite;
using WarCrawlers.Actors.Weapons;

namespace WarCrawlers.Actors.Builder
{
    public class TheWeaselMenuItem : ModuleMenuItem
    {
        public override void Initialize()
        {
            Settings = Game.Weapons.TheWeasel;
            base.Initialize();
        }

        public override Module CreateModule()
        {
            return Game.ContentManager.Load<TheWeasel>("Composites/Weapons/TheWeasel", true);
        }
    }
}
