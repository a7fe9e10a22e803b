/*
 * HUD gauge that shows Count out of Max as a bar. Initialize must run before Update to find the
 * "Bars", "Black" and "Glass" sprites. With AutoReload on, one round is added every ReloadTime
 * milliseconds until Max. The fraction is rounded up to the next sixth, coloured red, yellow or
 * green, and the "Black" sprite is scaled to cover the empty part.
 */
using Bismuth.Framework.Composite;
using Bismuth.Framework.Sprites;
using Bismuth.Framework.Particles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Bismuth.Framework;

namespace WarCrawlers.Actors.Weapons
{
  public class AmmoCounter : Node
  {
    Sprite _bars;
    Sprite _black;
    Sprite _glass;
    
    public int Max { get; set; }
    public int Count { get; set; }
    public bool AutoReload { get; set; }
    public float ReloadTime { get; set; }

    public void Initialize()
    {
      _bars = NodeTree.Find<Sprite>(this, "Bars");
      _black = NodeTree.Find<Sprite>(this, "Black");
      _glass = NodeTree.Find<Sprite>(this, "Glass");
    }

    float _timer;

    public override void Update( GameTime gameTime )
    {

      if( AutoReload )
      {
        // The timer counts down first. Only after it runs out, and while below Max, is one round
        // added and the timer restarted.
        if( _timer > 0 )
        {
          _timer -= (float)gameTime.ElapsedGameTime.TotalMilliseconds;
        }
        else if( Count < Max )
        {
          _timer = ReloadTime;
          Count++;
        }
      }
      else
      {
        // Holding the timer at 1000 means the first reload after AutoReload is turned on waits
        // 1000 ms.
        _timer = 1000;
      }

      // For example, Count 2 and Max 10 gives 0.2, which rounds up to 0.333333. That shows yellow,
      // with ScaleY for "Black" at about 0.667. An exact 0 is the only value left at 0.
      var percentage = (float)Count / (float)Max;

      if( percentage == 0.0f )
      {
        percentage = 0.0f;
        _bars.Color = new Color( 255, 0, 0 );
      }
      else if( percentage < 0.166666f )
      {
        percentage = 0.166666f;
        _bars.Color = new Color( 255, 0, 0 );
      }
      else if( percentage < 0.333333f )
      {
        percentage = 0.333333f;
        _bars.Color = new Color( 255, 255, 0 );
      }
      else if( percentage < 0.5f )
      {
        percentage = 0.5f;
        _bars.Color = new Color( 132, 255, 64 );
      }
      else if( percentage < 0.666666f )
      {
        percentage = 0.666666f;
        _bars.Color = new Color( 132, 255, 64 );
      }
      else if( percentage < 0.833333f )
      {
        percentage = 0.833333f;
        _bars.Color = new Color( 132, 255, 64 );
      }
      else
      {
        percentage = 1f;
        _bars.Color = new Color( 132, 255, 64 );
      }

      _black.ScaleY = 1f - percentage;
      
      _black.Color = Color.Black;

      _glass.Color = new Color(132,132,132,0);
    }
  }
}
