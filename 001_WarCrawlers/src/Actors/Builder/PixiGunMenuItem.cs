/*
 * Builder menu entry that takes the PixiGun's settings from the game's weapon table and loads its
 * module composite.
 */
using WarCrawlers.Actors.Weapons;

namespace WarCrawlers.Actors.Builder
{
  public class PixiGunMenuItem : ModuleMenuItem
  {
    public override void Initialize()
    {
      Settings = Game.Weapons.PixiGun;
      base.Initialize();
    }

    public override Module CreateModule()
    {
      return Game.ContentManager.Load<PixiGun>( "Composites/Weapons/PixiGun" );
    }
  }
}
