/*
 * Shows a mark that stays fully opaque until its last second, then fades out and removes itself
 * from the war zone world. Game must be set before Update runs. SetTimer starts the countdown in
 * milliseconds.
 */
using System;
using System.Collections.Generic;
using Bismuth.Framework.Composite;
using Microsoft.Xna.Framework;

namespace WarCrawlers.Actors
{
  public class BlastMark : Actor
  {
    public MainGame Game { get; set; } 

    public BlastMark()
    {
      PostDraw = true;
    }

    private float _timer;
    private float _timerInitial;

    public void SetTimer( float time )
    {
      _timer = time;
      _timerInitial = time;
    }

    public override void Update( GameTime gameTime )
    {
      // With no SetTimer call the mark never fades. For example, SetTimer(3000) holds opacity 1
      // until 1000 ms remain, and at 500 ms left the opacity is 0.5.
      if( _timerInitial > 0 )
      {
        _timer -= (float)gameTime.ElapsedGameTime.TotalMilliseconds;

        if( _timer < 0 )
        {
          Game.WarZoneScene.World.Remove( this );
          // Zeroing the initial time stops further countdown, so removal is requested only once.
          _timerInitial = 0;
          _timer = 0;
          Opacity = 0;
        }
        else
        {
          Opacity = _timer/1000.0f;
          if( Opacity > 1f ) Opacity = 1f;

        }
      }

      base.Update( gameTime );
    }

    public override INode Clone()
    {
      INode clone = new BlastMark();
      CopyTo( clone );

      return clone;
    }

    protected override void CopyTo( INode node )
    {
      base.CopyTo( node );

      var other = (BlastMark)node;
    }

  }
}
