/*
 * Builder menu entry for the minigun: it uses the game's minigun settings and creates its module
 * by loading the minigun composite asset.
 */
using Microsoft.Xna.Framework;
using WarCrawlers.Actors.Weapons;

namespace WarCrawlers.Actors.Builder
{
    public class MinigunMenuItem : ModuleMenuItem
    {
        public override void Initialize()
        {
            Settings = Game.Weapons.Minigun;

            base.Initialize();
        }

        public override Module CreateModule()
        {
            return Game.ContentManager.Load<Minigun>("Composites/Weapons/Minigun");
        }
    }
}
