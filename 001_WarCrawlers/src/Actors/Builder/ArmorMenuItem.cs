/*
 * Builder menu entry for armor. Initialize puts the armor settings in place before base.Initialize
 * runs, so the base sees them. CreateModule loads the Armor composite from content each time it is
 * called.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Bismuth.Framework.Physics;
using WarCrawlers.Actors.Weapons;
using Bismuth.Framework;
using Bismuth.Framework.Composite;
using Bismuth.Framework.CollisionDetection;
using Bismuth.Framework.Primitives;
using Bismuth.Framework.Content;

namespace WarCrawlers.Actors.Builder
{
	public class ArmorMenuItem : ModuleMenuItem
	{
        public override void Initialize()
        {
            this.Settings = Game.Weapons.Armor;
            base.Initialize();
        }

		public override Module CreateModule()
		{
			return Game.ContentManager.Load<Armor>("Composites/Weapons/Armor", true);
		}
	}
}
