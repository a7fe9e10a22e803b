/*
 * Builder menu entry that takes the fusion cannon's settings from the game's weapon table and
 * loads its module composite.
 */
using WarCrawlers.Actors.Weapons;

namespace WarCrawlers.Actors.Builder
{
  public class FusionCannonMenuItem : ModuleMenuItem
  {
    public override void Initialize()
    {
      Settings = Game.Weapons.FusionCannon;
      base.Initialize();
    }

    public override Module CreateModule()
    {
      return Game.ContentManager.Load<FusionCannon>( "Composites/Weapons/FusionCannon" );
    }
  }
}
