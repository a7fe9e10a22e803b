/*
 * Holds the game's shared laser cue and passes each frame's time to it so its state advances.
 */
using Bismuth.Framework.Audio;
using Microsoft.Xna.Framework;

namespace WarCrawlers.Audio
{
  public class SfxCues
  {
    public readonly SfxMultiCue Laser;

    public SfxCues( ISoundManager soundManager )
    {
      Laser = new SfxMultiCue( soundManager, "Laser", 100, 2);
    }

    public void Update( GameTime gameTime )
    {
      Laser.Update( gameTime );
    }
  }
}
