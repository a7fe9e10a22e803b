/*
 * Homing rocket. For ArmedTimer milliseconds it flies straight with no smoke. It then plays
 * "RocketOn" and, on each update, turns toward the nearest living crawler of another team. It
 * keeps its speed and only rotates its velocity to match. Duration counts from spawn, including
 * the arming time, and then removes the rocket. Initialize needs Game set and the
 * "ExplosionEmitter" and "SmokeEmitter" children present. Destory plays the explosion sound, emits
 * particles and pushes two screen shakes.
 */
using System;
using System.Collections.Generic;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Particles;
using Microsoft.Xna.Framework;
using Bismuth.Framework.Physics.Shapes;
using Bismuth.Framework;
using Bismuth.Framework.Animations;
using WarCrawlers.Earthquakes;

namespace WarCrawlers.Actors.Projectiles
{
  public class Rocket : Projectile
  {
    public IParticleEmitter ExplosionEmitter { get; private set; }
    public IParticleEmitter SmokeEmitter { get; private set; }
    public Animation Fly { get; private set; }

    public float Duration = 5000;
    public float ArmedTimer = 300;
    public float RotationSpeed = 0.02f;

    public Rocket()
    {
      Damage = 6f;
      Punch = 30f;
      Body.Shape = new CircleShape( 5 );
    }

    public override void Initialize()
    {
      ExplosionEmitter = NodeTree.Find<IParticleEmitter>( this, "ExplosionEmitter" );
      SmokeEmitter = NodeTree.Find<IParticleEmitter>( this, "SmokeEmitter" );
      SmokeEmitter.IsEnabled = false;

      Fly = Game.ContentManager.Load<Animation>( "Animations/Projectiles/Rocket#Fly" );
      Fly.Bind( this );
      Fly.Play();
    }

    public override void Update( GameTime gameTime )
    {
      float deltaMs = (float)gameTime.ElapsedGameTime.TotalMilliseconds;

      if( ArmedTimer > 0 )
      {
        ArmedTimer -= deltaMs;

        if( ArmedTimer <= 0 )
        {
          MainGame.SoundManager.GetCue( "RocketOn" ).Play();
        }
      }
      else
      {
        // Starting at float.MaxValue lets the first candidate always win. If no living enemy
        // remains, closestCrawler stays null and the rocket holds its course.
        float closest = float.MaxValue;
        WarCrawler closestCrawler = null;

        foreach( var crawler in Game.WarZoneScene.Crawlers )
        {
          if( crawler.Team != Owner.Team )
          {
            if( crawler.IsDestroyed ) continue;
            // Squared distance orders targets the same way as true distance, without a square
            // root.
            float d = Vector2.DistanceSquared( crawler.Position, Position );
            if( d < closest )
            {
              closest = d;
              closestCrawler = crawler;
            }
          }
        }

        if( closestCrawler != null )
        {
          float targetRotation = Polar2.CreateFromVector( closestCrawler.Position - Position ).Theta + MathHelper.PiOver2;
          Body.Rotation = RotationHelper.Towards( Body.Rotation, targetRotation, RotationSpeed );
          Rotation = Body.Rotation;

          Body.Velocity = ( new Polar2( Body.Velocity.Length(), Body.Rotation - MathHelper.PiOver2 ) ).ToVector2();
        }
        Fly.Update( gameTime );

        SmokeEmitter.IsEnabled = true;
      }

      Duration -= deltaMs;
      if( Duration < 0 )
      {
        World.Remove( this );
      }
      
      base.Update( gameTime );
    }

    public override INode Clone()
    {
      INode clone = new Rocket();
      CopyTo( clone );

      return clone;
    }

    protected override void CopyTo( INode node )
    {
      base.CopyTo( node );

      var other = (Rocket)node;
      // Current timer values are copied, so a clone of a rocket in flight inherits its remaining
      // time.
      other.Duration = this.Duration;
      other.ArmedTimer = this.ArmedTimer;
      other.RotationSpeed = this.RotationSpeed;
    }

    public override void Destory()
    {
      MainGame.SoundManager.GetCue( "Explosion" ).Play();
      ExplosionEmitter.Emit();
      Game.WarZoneScene.EarthquakeManager.Push( new EarthquakeX( 10 ) );
      Game.WarZoneScene.EarthquakeManager.Push( new EarthquakeY( 8 ) );
    }
  }
}
