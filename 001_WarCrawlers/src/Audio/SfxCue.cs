/*
 * Plays a named cue at most once per cooldown in milliseconds. A Play call during the cooldown is
 * dropped. Update must be called every frame for the cooldown to run down.
 */
using Microsoft.Xna.Framework;

namespace WarCrawlers.Audio
{
  public class SfxCue
  {
    private readonly Bismuth.Framework.Audio.ISoundManager _soundManager;
    private readonly string _cueName;
    private readonly float _cooldown;
    private float _timer;

    public SfxCue(
      Bismuth.Framework.Audio.ISoundManager soundManager,
      string cueName,
      float cooldown)
    {
      _soundManager = soundManager;
      _cueName = cueName;
      _cooldown = cooldown;
    }

    public bool IsReady
    {
      get { return _timer <= 0; }
    }

    public void Play()
    {
      if( _timer <= 0 )
      {
        _soundManager.GetCue( _cueName ).Play();
        _timer = _cooldown;
      }
    }

    public void Update( GameTime gameTime )
    {
      if( _timer > 0 )
      {
        _timer -= (float)gameTime.ElapsedGameTime.TotalMilliseconds;
      }
    }
  }
}
