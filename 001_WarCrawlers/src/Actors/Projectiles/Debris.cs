/*
 * Implements harmless scrap flung from a destroyed crawler. It fakes a height axis (PositionY,
 * where negative is above the ground) that is separate from the ground-plane physics body. It
 * bounces a random number of times, lies still, then fades and removes itself from the world.
 * Initialize loads the frame sheet and binds emitters. WarCrawler clones that template and calls
 * Shoot on each clone, which finds the child sprites, picks a frame, sets launch velocities and
 * adds the piece to the world. Update integrates height and spin, squashes the sprite by cos(Flip)
 * to fake a tumble, and shifts a shadow opposite the height.
 */
using System;
using System.Collections.Generic;
using Bismuth.Framework.Composite;
using Microsoft.Xna.Framework;
using Bismuth.Framework;
using Bismuth.Framework.Physics;
using Bismuth.Framework.Sprites;
using Bismuth.Framework.Physics.Shapes;
using Bismuth.Framework.Particles;
using WarCrawlers.Scenes;
using Microsoft.Xna.Framework.Graphics;

namespace WarCrawlers.Actors.Projectiles
{
    public class Debris : Projectile
    {
        /// <summary>
        /// This value is added to VelocityY once per elapsed millisecond, so with 0.8 the height
        /// velocity (units per second) grows by 800 every second.
        /// </summary>
        public float GravityY = 0.8f;
        /// <summary>
        /// Height offset where 0 is the ground and negative values lie above it; it is drawn as a
        /// vertical offset of the debris sprite.
        /// </summary>
        public float PositionY = 0;
        public float VelocityY = 0;
        public float RotationVelocity = 0;

        /// <summary>
        /// Tumble angle in radians: the sprite's horizontal scale follows |cos(Flip)| and its
        /// mirroring follows the sign of cos(Flip).
        /// </summary>
        public float Flip = 0;
        public float FlipVelocity = 0;
        public float Scale2 = 1.5f;

        /// <summary>
        /// Counts the remaining bounces; once it reaches zero it keeps falling once per frame and
        /// acts as a rest timer before the fade.
        /// </summary>
        private int _bounceCounter = 3;
        private bool _isFlipEnabled = true;

        private IParticleEmitter _smokeEmitter;

        private Sprite _debrisNode;
        private Sprite _shadowNode;

        private SpriteFrame[] _frames;

        public Debris()
            : base()
        {
            // Damage, Punch and DoDamage are cleared so the piece affects nothing it touches; the
            // body is a circle of radius 10.
            Damage = 0;
            Punch = 0;

            Bounce = true;
            Body.Shape = new CircleShape(10);
            Body.Elasticity = 1;

            DoDamage = false;

            UseCustomCollision = true;
        }

        public void Initialize(WarZoneScene scene)
        {
            _frames = scene.Game.ContentManager.Load<SpriteFrame[]>("SpriteSheets/Debris");
            ParticleEmitterTree.Bind(this, scene.ParticleSystems);
        }

        public void Shoot(WarCrawler crawler)
        {
            // Picks a random ground speed and direction; the same angle also sets the starting
            // rotation of both sprites.
            float speed = RandomHelper.Next(500, 1000);
            float angle = RandomHelper.Next(-MathHelper.Pi, MathHelper.Pi);

            int frameIndex = RandomHelper.Next(0, _frames.Length);

            _smokeEmitter = NodeTree.Find<IParticleEmitter>(this, "SmokeEmitter");
            _debrisNode = NodeTree.Find<Sprite>(this, "Debris");
            _shadowNode = NodeTree.Find<Sprite>(this, "Shadow");

            // The debris and the shadow use the same frame, so the shadow matches the silhouette.
            _debrisNode.Rectangle = _frames[frameIndex].Rectangle;
            _debrisNode.Origin = _frames[frameIndex].Origin;

            _shadowNode.Rectangle = _frames[frameIndex].Rectangle;
            _shadowNode.Origin = _frames[frameIndex].Origin;

            _debrisNode.Rotation = angle;
            _shadowNode.Rotation = angle;

            // The launch is upward, because a negative height velocity moves PositionY above the
            // ground.
            VelocityY = -RandomHelper.Next(300, 500);

            RotationVelocity = RandomHelper.Next(-0.005f, 0.005f);
            FlipVelocity = RandomHelper.Next(0.005f, 0.01f);

            var pos = NodeTree.GetWorldPosition(crawler);

            Owner = crawler;
            Position = pos;
            Body.Position = pos;
            Body.Velocity = new Polar2(speed, angle).ToVector2();
            IsVisible = (IsVisibleTimer <= 0.0f) ? true : false;

            _bounceCounter = RandomHelper.Next(4, 7);

            crawler.Scene.World.Add(this);
        }

        public override void Update(GameTime gameTime)
        {
            float time = (float)gameTime.ElapsedGameTime.TotalMilliseconds;

            // Ground drag removes 0.5% of the speed per frame, whatever the frame time.
            Body.Velocity *= 0.995f;

            VelocityY += GravityY * time;
            // Example: in a 16 ms frame starting at VelocityY -400, VelocityY becomes -400 +
            // 0.8*16 = -387.2 and PositionY changes by -387.2*16*0.001 ≈ -6.2.
            PositionY += VelocityY * time * 0.001f;

            if (_bounceCounter > 0)
            {
                // On landing, the height velocity is reflected at 80% and the ground speed is cut
                // to 70% with the direction jittered. Spin and tumble speed are rerolled and one
                // bounce is spent.
                if (PositionY > 0)
                {
                    // The landing sound plays only while more than 3 bounces remain, which means
                    // only on the early impacts.
                    if (_bounceCounter > 3)
                    {
                        MainGame.SoundManager.GetCue("DebrisEnd").Play();
                    }

                    VelocityY = -VelocityY * 0.8f;
                    PositionY = 0;

                    RotationVelocity = RandomHelper.Next(-0.01f, 0.01f);
                    FlipVelocity = RandomHelper.Next(0.005f, 0.01f);

                    var pol = Polar2.CreateFromVector(Body.Velocity);
                    pol.R *= 0.7f;
                    pol.Theta = pol.Theta + RandomHelper.Next(-1, 1f);

                    Body.Velocity = pol.ToVector2();

                    _bounceCounter--;

                    // From the first landing on, the smoke emitter stays off and the
                    // custom-collision flag is cleared.
                    PostDraw = true;
                    UseCustomCollision = false;
                    _smokeEmitter.IsEnabled = false;
                }
            }
            else
            {
                // While resting, all motion is zeroed and the counter keeps dropping. After
                // roughly 200 resting frames the opacity falls by 0.0005 per ms, so going from 1
                // to 0 takes about 2000 ms; the piece then removes itself.
                RotationVelocity = 0;
                PositionY = 0;
                VelocityY = 0;
                Body.Velocity = Vector2.Zero;

                _bounceCounter--;

                if (_bounceCounter < -200)
                {
                    UseCustomCollision = true;

                    Opacity -= 0.0005f * time;

                    if (Opacity < 0.0f)
                    {
                        Opacity = 0.0f;
                        World.Remove(this);
                    }
                }
            }

            _debrisNode.Position = new Vector2(0, PositionY);
            _debrisNode.Rotation += RotationVelocity * time;

            // The shadow sits 4 units left of and 4 below the debris and slides further down as
            // the debris rises, so the gap shows the height.
            _shadowNode.Position = new Vector2(-4, 4 - PositionY);
            _shadowNode.Rotation += RotationVelocity * time;

            if (_isFlipEnabled)
            {
                float prevFlip = Flip;
                Flip += time * FlipVelocity;

                // With fewer than 2 bounces left, the tumble freezes at the next face-up angle
                // (wrapping past 2π to 0) or face-down angle (crossing π) and stays there. Before
                // that, Flip just wraps into one turn.
                if (_bounceCounter < 2)
                {
                    if (Flip > MathHelper.TwoPi)
                    {
                        _isFlipEnabled = false;
                        Flip = 0f;
                    }
                    else if (prevFlip < MathHelper.Pi && Flip >= MathHelper.Pi)
                    {
                        _isFlipEnabled = false;
                        Flip = MathHelper.Pi;
                    }
                }
                else
                {
                    if (Flip > MathHelper.TwoPi)
                        Flip -= MathHelper.TwoPi;
                }
            }

            // Example: Flip = 2π/3 gives cos = -0.5, so the sprite is mirrored, drawn at half
            // width (times Scale2) and shaded to 50% grey; edge-on moments look darkest.
            float flipXMain = (float)Math.Cos(Flip);
            float flipX = Math.Abs(flipXMain);

            _debrisNode.FlipX = flipXMain < 0;
            _debrisNode.ScaleX = flipX * Scale2;
            _debrisNode.ScaleY = Scale2;

            _shadowNode.FlipX = _debrisNode.FlipX;
            _shadowNode.ScaleX = _debrisNode.ScaleX;
            _shadowNode.ScaleY = _debrisNode.ScaleY;

            _debrisNode.Color = new Color(new Vector3(flipX));

            base.Update(gameTime);
        }

        public override INode Clone()
        {
            // The clone gets constructor defaults plus the base state and a reference to the same
            // frame array; the child sprite lookups happen again in Shoot.
            INode clone = new Debris();
            CopyTo(clone);
            return clone;
        }

        protected override void CopyTo(INode node)
        {
            base.CopyTo(node);
            Debris debris = (Debris)node;

            debris._frames = _frames;
        }

    }
}
