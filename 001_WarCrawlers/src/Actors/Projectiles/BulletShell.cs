/*
 * Simulates an ejected shell with a faked height axis. PositionZ and VelocityZ move the "Shell"
 * child vertically, while the "Shadow" child is offset from it. Shoot must run before Update,
 * because it finds both child nodes and adds the shell to the weapon's World. The shell bounces a
 * random number of times, losing speed each time, then rests. After about 200 more updates it
 * fades out and removes itself.
 */
using System;
using System.Collections.Generic;
using WarCrawlers.Actors.Weapons;
using Bismuth.Framework.Composite;
using Microsoft.Xna.Framework;
using Bismuth.Framework.Physics.Shapes;
using Bismuth.Framework;

namespace WarCrawlers.Actors.Projectiles
{
  public class BulletShell : Projectile
  {
    public float PositionZ;
    public float VelocityZ;
    public float RotationVelocity;
    public float GravityZ = 0.5f;

    private INode _shellNode;
    private INode _shadowNode;
    private int _bounceCounter = 3;

    public BulletShell()
    {
      Damage = 0;
      Punch = 0;
      Bounce = true;
      Body.Shape = new CircleShape( 2 );
      Body.Elasticity = 1;
      DoDamage = false; 
    }

    public void Shoot( Weapon weapon, INode shellEmitter )
    {
      float velocity = RandomHelper.Next( 80, 200 );
      var rotation = NodeTree.GetWorldRotation(weapon) + RandomHelper.Next( -0.2f, 0.2f );

      _shellNode = NodeTree.Find( this, "Shell" );
      _shadowNode = NodeTree.Find( this, "Shadow" );

      _shellNode.Rotation = rotation;
      _shadowNode.Rotation = rotation;

      VelocityZ = -RandomHelper.Next( 150f, 250f );
      RotationVelocity = RandomHelper.Next( -0.005f, 0.005f );

      var emitterRotation = NodeTree.GetWorldRotation( shellEmitter ) + RandomHelper.Next( -0.4f, 0.4f );
      var position = NodeTree.GetWorldPosition( shellEmitter );

      Owner = weapon.Owner;
      Position = position;
      Body.Position = position;
      // The speed is random between 80 and 200, and its direction is the emitter's world rotation,
      // jittered and shifted a quarter turn back.
      Body.Velocity = new Polar2(velocity, emitterRotation - MathHelper.PiOver2).ToVector2();
      IsVisible = IsVisibleTimer <= 0;

      _bounceCounter = RandomHelper.Next( 2, 5 );

      weapon.World.Add( this );
    }

    public override void Update( GameTime gameTime )
    {
      var deltaMs = (float)gameTime.ElapsedGameTime.TotalMilliseconds;

      Body.Velocity *= 0.995f;

      // Gravity is added per millisecond, but PositionZ advances in units per second. At 16 ms
      // with VelocityZ -200, VelocityZ becomes -192 and PositionZ moves by about -3.1.
      VelocityZ += GravityZ * deltaMs;
      PositionZ += VelocityZ * deltaMs * 0.001f;


      if( _bounceCounter > 0 )
      {
        // A positive PositionZ means the shell has hit the ground. Its vertical speed flips and
        // keeps 80%, so +200 becomes -160. Its ground speed drops to 70% and its heading turns by
        // up to one radian.
        if( PositionZ > 0 )
        {
          VelocityZ = -VelocityZ * 0.8f;
          PositionZ = 0;

          RotationVelocity = RandomHelper.Next( -0.03f, 0.03f );

          var polar = Polar2.CreateFromVector( Body.Velocity );
          polar.R *= 0.7f;
          polar.Theta += RandomHelper.Next( -1f, 1f );
          Body.Velocity = polar.ToVector2();

          _bounceCounter--;
          PostDraw = true;
        }
      }
      else
      {
        // Once the bounces are used up, the counter keeps falling once per update as a rest timer.
        RotationVelocity = 0;
        PositionZ = 0;
        VelocityZ = 0;
        Body.Velocity = Vector2.Zero;
        _bounceCounter--;

        if( _bounceCounter < -200 )
        {
          UseCustomCollision = true;

          // At 0.0005 per millisecond, fading from opacity 1 takes 2000 ms.
          Opacity -= 0.0005f * deltaMs;
          if( Opacity < 0 ) 
          {
            Opacity = 0;
            World.Remove( this );
          }
        }
      }

      _shellNode.Position = new Vector2( 0, PositionZ );
      _shellNode.Rotation += RotationVelocity * deltaMs;

      _shadowNode.Position = new Vector2( (-2), (2 - PositionZ) );
      _shadowNode.Rotation += RotationVelocity * deltaMs;

      base.Update( gameTime );
    }

    public override INode Clone()
    {
      INode clone = new BulletShell();
      CopyTo( clone );

      return clone;
    }

    protected override void CopyTo( INode node )
    {
      base.CopyTo( node );

      var other = (BulletShell)node;
    }
  }
}
