/*
 * Drives a player's legged war machine, whose node follows a physics body. It carries modules on a
 * weapon host, shows health through the core light and glass-crack overlays, resolves projectile
 * hits against modules, core and eyes, and runs a timed destruction sequence. Scene must be set
 * before Initialize, which finds the named nodes, links the legs into a ring, sizes the body
 * circle and loads the explosion, blast-mark and debris assets. Damage flows Collide → TakeDamage
 * → IsDestroyed, and Update turns that into an explosion with ten debris clones, then
 * IsTotallyDestroyed after 3000 ms.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Bismuth.Framework;
using Bismuth.Framework.Animations.EasingFunctions;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Particles;
using WarCrawlers.Scenes;
using Bismuth.Framework.Content;
using WarCrawlers.Input;
using Bismuth.Framework.Primitives;
using WarCrawlers.Earthquakes;
using Bismuth.Framework.Penetration;
using Bismuth.Framework.Physics.Shapes;
using Bismuth.Framework.Sprites;
using WarCrawlers.Actors.Weapons;
using WarCrawlers.Actors.Projectiles;

#endregion

namespace WarCrawlers.Actors
{
    public class WarCrawler : Actor
    {
        /// <summary>
        /// Accumulates speed*0.001 per frame and drives the vertical bob.
        /// </summary>
        private float _bobTimer;

        /// <summary>
        /// Remaining damage-flash amount. It decays by 0.005 per ms and is measured against
        /// _damageTimerTotal to fade the core light.
        /// </summary>
        private float _damageTimer;
        private float _damageTimerTotal = 200;

        /// <summary>
        /// Countdown to the next destruction stage. It starts at 0, so the explosion fires on the
        /// first Update after IsDestroyed is set; _destroyEvents counts the stages already run.
        /// </summary>
        private float _destroyTimer;
        private int _destroyEvents;

        private Bismuth.Framework.Particles.IParticleEmitter _explosionEmitter;

        private BlastMark _blastMark;

        private Bismuth.Framework.Particles.IParticleSystem _crawlerExplosion;
        private Bismuth.Framework.Particles.IParticleSystem _bigFlash;
        private Bismuth.Framework.Particles.IParticleSystem _movingFastDust;
        private Bismuth.Framework.Particles.IParticleSystem _circuitFailure;

        /// <summary>
        /// Template that is loaded once and cloned for each debris piece when the crawler explodes.
        /// </summary>
        private WarCrawlers.Actors.Projectiles.Debris _debris;

        private List<WarCrawlerLeg> _legs = new List<WarCrawlerLeg>();
        private List<Module> _modules = new List<Module>();

        private Bismuth.Framework.Animations.EasingFunctions.IEasingFunction _ease = new Bismuth.Framework.Animations.EasingFunctions.SineEase();

        public WarCrawlers.Scenes.WarZoneScene Scene { get; set; }

        public WarCrawlers.Input.PlayerInput PlayerInput { get; set; }

        public bool IsInWarZone { get; set; }

        public float HealthPoints { get; set; }
        public float MaxHealthPoints { get; set; }

        public Team Team { get; set; }

        public List<WarCrawlerLeg> Legs { get { return _legs; } }
        public List<Module> Modules { get { return _modules; } }

        public INode Mount { get; set; }
        public INode Bob { get; set; }

        public Sprite CoreLight { get; set; }

        public INode WeaponHost { get; set; }

        public CirclePrimitive CoreCollision { get; set; }

        /// <summary>
        /// Eye1 and Eye2; an eye that has been hit is hidden and cannot be hit again.
        /// </summary>
        INode[] _eyes = new INode[2];

        public bool IsMovingFast = false;

        private float _sparkTimer;

        private List<INode> _glassCracks = new List<INode>();

        /// <summary>
        /// Milliseconds of circuit failure before the crawler self-destructs.
        /// </summary>
        private float _circuitFailureTimer = 6000;
        public bool HasCircuitFailure { get; set; }

        public bool IsDestroyed { get; set; }
        public WarCrawlers.Actors.Projectiles.Debris Debris { get { return _debris; } }

        public bool IsTotallyDestroyed { get; set; }

        public WarCrawler()
        {
            _ease.EasingMode = Bismuth.Framework.Animations.EasingFunctions.EasingMode.InOut;

            MaxHealthPoints = 50;
            HealthPoints = 50;

            Body.Elasticity = 0.1f;
        }

        public override void Initialize()
        {
            // The list is cleared before the search, so calling Initialize again does not
            // duplicate legs.
            _legs.Clear();
            NodeTree.FindAll<WarCrawlerLeg>(this, _legs);

            Mount = NodeTree.Find(this, "Mount");
            Bob = NodeTree.Find(this, "Bob");
            WeaponHost = NodeTree.Find(this, "WeaponHost");
            CoreLight = NodeTree.Find<Sprite>(this, "CoreLight");

            CoreCollision = NodeTree.Find<CirclePrimitive>(this, "CoreCollision");

            _eyes[0] = NodeTree.Find(this, "Eye1");
            _eyes[1] = NodeTree.Find(this, "Eye2");

            SetupLegs();

            // Circle Collision
            var boidyCollision = NodeTree.Find<CirclePrimitive>(this, "BodyCollision");

            // The body radius comes from the BodyCollision node, and the inertia is recomputed for
            // the new shape.
            Body.Shape = new CircleShape(boidyCollision.Radius);
            Body.ComputeMomentOfInertia();

            _explosionEmitter = NodeTree.Find<Bismuth.Framework.Particles.IParticleEmitter>(this, "ExplosionEmitter");

            NodeTree.FindAll(this, "GlassCracks", _glassCracks);


            _blastMark = Scene.Game.ContentManager.Load<BlastMark>("Composites/BlastMark", true);
            ParticleEmitterTree.Bind(_blastMark, Scene.ParticleSystems);

            _crawlerExplosion = Scene.Game.ContentManager.Load<IParticleSystem>("ParticleSystems/CrawlerExplosion");
            _bigFlash = Scene.Game.ContentManager.Load<IParticleSystem>("ParticleSystems/BigFlash");
            _movingFastDust = Scene.Game.ContentManager.Load<IParticleSystem>("ParticleSystems/MovingFastDust");
            _circuitFailure = Scene.Game.ContentManager.Load<IParticleSystem>("ParticleSystems/CircuitFailure");

            // The template is loaded only on the first call, but it is re-initialized against the
            // current Scene on every call.
            if (_debris == null)
            {
                _debris = Scene.Game.ContentManager.Load<WarCrawlers.Actors.Projectiles.Debris>("Composites/Projectiles/Debris", true);
            }

            _debris.Initialize(Scene);
        }

        /// <summary>
        /// Links the legs into a closed ring through PrevLeg and NextLeg. With 4 legs, leg 0's
        /// PrevLeg is leg 3 and leg 3's NextLeg is leg 0. At least two legs are required, because
        /// _legs[1] and _legs[Count - 2] are indexed.
        /// </summary>
        private void SetupLegs()
        {
            for (int i = 1; i < _legs.Count - 1; ++i)
            {
                _legs[i].PrevLeg = _legs[i - 1];
                _legs[i].NextLeg = _legs[i + 1];
            }

            _legs[0].PrevLeg = _legs[_legs.Count - 1];
            _legs[0].NextLeg = _legs[1];

            _legs[_legs.Count - 1].PrevLeg = _legs[_legs.Count - 2];
            _legs[_legs.Count - 1].NextLeg = _legs[0];
        }

        public void ActivateLegSimulation()
        {
            for (int i = 0; i < _legs.Count; i++)
            {
                _legs[i].ActivateLegSimulation();
            }
        }

        public void ApplyVelocity(Vector2 direction)
        {
            Body.Velocity += direction;
        }

        public override void Update(GameTime gameTime)
        {
            float time = (float)gameTime.ElapsedGameTime.TotalMilliseconds;

            float threshhold = 900;
            // Speed is compared squared with 900², which avoids a square root.
            IsMovingFast = Body.Velocity.LengthSquared() > threshhold * threshhold;

            Position = Body.Position;
            // Linear and angular velocity are damped by 0.9604 (0.98²) per frame, independent of
            // the frame time.
            Body.Velocity *= 0.9604f;
            Mount.Rotation = Body.Rotation;
            Body.AngularVelocity *= 0.9604f;

            if (IsMovingFast)
            {
                _explosionEmitter.ParticleSystem = _movingFastDust;
                _explosionEmitter.Emit();
            }
            else
            {
                _bobTimer += Body.Velocity.Length() * 0.001f;
            }
            // The bob advances only when the crawler is not moving fast, and the value cycles
            // every 4 units of _bobTimer. At t = 0 the bob is 0, at t = 1 it is 1 and at t = 2 it
            // is 2, so the Bob node moves between 0 and -10 on Y.
            float bob = 1.0f - (float)Math.Sin(MathHelper.PiOver2 * (1.0f - _bobTimer));

            Bob.Position = new Vector2(0, -bob * 5);

            // The core light dims linearly with health; 25 of 50 HP gives an opacity of 0.5.
            CoreLight.Opacity = HealthPoints / MaxHealthPoints;

            if (_damageTimer > 0)
            {
                _damageTimer -= time * 0.005f;

                // mix rises from 0 at the hit to 1 as the timer runs out, fading the colour (1,
                // mix, mix) from red to white. Example: a 10-damage hit has decayed by 5 after
                // 1000 ms, giving mix 0.5.
                float mix = 1 - (_damageTimer / _damageTimerTotal);
                var white = new Vector3(1, mix, mix);
                CoreLight.Color = new Color(white);

            }
            else
            {
                CoreLight.Color = Color.White;
            }

            // Four crack overlays show in 10-HP bands, and none show at 40 HP or more. At least
            // four nodes named GlassCracks must exist, in the order FindAll returns them.
            _glassCracks[0].IsVisible = HealthPoints < 40 && HealthPoints >= 30;
            _glassCracks[1].IsVisible = HealthPoints < 30 && HealthPoints >= 20;
            _glassCracks[2].IsVisible = HealthPoints < 20 && HealthPoints >= 10;
            _glassCracks[3].IsVisible = HealthPoints < 10;

            // Destroy Stuff
            if (IsDestroyed)
            {
                _destroyTimer -= time;
                if (_destroyTimer < 0)
                {
                    // Stage 0 plays the sound, hides the crawler, emits explosion and flash,
                    // shakes the screen and pulls the body from physics and collision. It also
                    // drops the blast mark and fires 10 debris pieces. Stage 1 follows 3000 ms
                    // later and removes the crawler from the zoom manager.
                    if (_destroyEvents == 0)
                    {
                        MainGame.SoundManager.GetCue("CrawlerExplosion").Play();

                        IsVisible = false;

                        // The emitter is recentred and its world values refreshed before emitting,
                        // because CircuitFailure moves it to random offsets.
                        _explosionEmitter.Position = Vector2.Zero;
                        _explosionEmitter.UpdateWorldValues();

                        _explosionEmitter.ParticleSystem = _crawlerExplosion;
                        _explosionEmitter.Emit();
                        _explosionEmitter.ParticleSystem = _bigFlash;
                        _explosionEmitter.Emit();


                        Scene.EarthquakeManager.Push(new EarthquakeX(22));
                        Scene.EarthquakeManager.Push(new EarthquakeY(18));

                        Scene.PhysicsSimulator.Bodies.Remove(Body);
                        Scene.CollisionManager.Bodies.Remove(Body);

                        _blastMark.Position = Position;
                        Scene.World.Add(_blastMark);

                        _destroyEvents++;
                        _destroyTimer = 3000;

                        // Shoot debris
                        for (int i = 0; i < 10; ++i)
                        {
                            // Each piece is a separate clone of the template, so the pieces move
                            // independently.
                            var deb = NodeTree.Clone(_debris);
                            deb.Shoot(this);
                        }

                    }
                    else if (_destroyEvents == 1)
                    {
                        // Remove from zoom manager
                        Scene.ZoomManager.Actors.Remove(this);
                        IsTotallyDestroyed = true;
                    }
                }
            }
            else if (HasCircuitFailure)
            {
                // Circuit failure runs only while the crawler is not destroyed.
                CircuitFailure(gameTime);
            }
        }

        public void Draw(Bismuth.Framework.Primitives.PrimitiveBatch primitiveBatch)
        {
            for (int i = 0; i < _legs.Count; ++i)
            {
                _legs[i].Draw(primitiveBatch);
            }
        }

        public void Attach(Module module, Vector2 position)
        {
            // The world-space position is converted into the local space of WeaponHost's parent by
            // inverting that parent's world transform.
            var inv = Matrix.Invert(NodeTree.GetWorldTransform(WeaponHost.Parent));
            module.Position = Vector2.Transform(position, inv);
            module.Owner = this;
            WeaponHost.Children.Add(module);
            _modules.Add(module);
        }

        public void Deattach(Module module)
        {
            // Reverses Attach: it clears the owner and removes the module from both the node tree
            // and _modules.
            module.Owner = null;
            WeaponHost.Children.Remove(module);
            _modules.Remove(module);
        }

        public bool Collide(Projectile projectile)
        {
            // Friendly fire and hits on a destroyed crawler are ignored. Modules are tested first
            // and absorb the shot, then the core, then the eyes.
            if (projectile.Owner.Team == Team || IsDestroyed) { return false; }

            for (int i = 0; i < Modules.Count; ++i)
            {
                if (Modules[i].Collide(projectile))
                    return true;
            }

            var proPos = projectile.Body.Position;
            float proRad = projectile.Radius;

            // Core
            {
                var c = CoreCollision;

                var pos = c.WorldPosition;
                // The squared sum of the radii is compared with the squared distance. Example: a
                // core radius of 20 and a projectile radius of 5 mean a hit when the distance is
                // under 25 (625 squared).
                float r = (c.Radius + proRad) * (c.Radius + proRad);

                if (Vector2.DistanceSquared(proPos, pos) < r)
                {
                    MainGame.SoundManager.GetCue("Hit").Play();
                    TakeDamage(projectile);
                    projectile.Destory();
                    projectile.World.Remove(projectile);
                    return true;
                }
            }

            // Eyes
            for (int i = 0; i < 2; ++i)
            {
                // An eye is tested only when RandomHelper.Next(0, 500) returns 0, using a radius
                // of 8. An eye hit removes the projectile but does no damage.
                if (_eyes[i].IsVisible && RandomHelper.Next(0, 500) == 0)
                {
                    float rad = 8;

                    var pos = _eyes[i].WorldPosition;

                    if (Vector2.DistanceSquared(proPos, pos) < rad * rad)
                    {
                        _eyes[i].IsVisible = false;
                        projectile.Destory();
                        projectile.World.Remove(projectile);
                        return true;
                    }
                }
            }
            return false;
        }

        public bool IsNear(Projectile projectile)
        {
            if (projectile.Owner.Team == Team || IsDestroyed) { return false; }

            // Reports projectiles from another team within 200 units of the crawler's world
            // position.
            return Vector2.DistanceSquared(projectile.Body.Position, WorldPosition) < 200 * 200;
        }

        public void TakeDamage(Projectile projectile)
        {
            // Damage also sets the flash length and applies the punch at the projectile's
            // position, so off-centre hits also turn the body. Health is clamped at 0, and
            // PlayerInput must be set for the rumble.
            float amount = projectile.ComputeDamage();

            HealthPoints -= amount;

            SetDamage(amount);
            Body.ApplyForceAtWorldPoint(projectile.WorldPosition, projectile.ComputePunch());

            if (HealthPoints <= 0)
            {
                HealthPoints = 0;
                IsDestroyed = true;
            }

            PlayerInput.Vibrator.RumbleLeft(1, 1000);
            PlayerInput.Vibrator.RumbleRight(1, 1000);
        }

        private void SetDamage(float t)
        {
            // Both values are reset, so the flash restarts at full red and lasts amount/0.005 ms;
            // 10 damage gives 2000 ms.
            _damageTimer = t;
            _damageTimerTotal = t;
        }

        public bool IsAllWeaponsDestroyed()
        {
            // Returns true when no intact Weapon module remains, including when there are no
            // weapons at all; other modules are not counted.
            for (int i = 0; i < _modules.Count; ++i)
            {
                if (_modules[i] is Weapon)
                {
                    if (!_modules[i].IsDestroyed)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private void CircuitFailure(GameTime gameTime)
        {
            float time = (float)gameTime.ElapsedGameTime.TotalMilliseconds;
            // Two timers run here: the overall failure countdown and the interval between sparks.
            // Each spark plays a sound and shoves, jolts and twists the crawler. It emits
            // particles at a random point within 100 units, and the next spark comes 20 to 60 ms
            // later.
            _circuitFailureTimer -= time;

            _sparkTimer -= time;

            if (_sparkTimer < 0)
            {
                MainGame.SoundManager.GetCue("Hit").Play();

                Body.ApplyForceAtLocalPoint(RandomHelper.Next(new Vector2(-100), new Vector2(100)), RandomHelper.Next(new Vector2(-2), new Vector2(2)));
                Bob.Position += RandomHelper.Next(new Vector2(-10), new Vector2(10));
                Body.Rotation += RandomHelper.Next(-0.15f, 0.15f);

                _explosionEmitter.ParticleSystem = _circuitFailure;
                _explosionEmitter.Position = new Polar2(RandomHelper.Next(0f, 100f), RandomHelper.Next(-(float)Math.PI, (float)Math.PI)).ToVector2();
                _explosionEmitter.UpdateWorldValues();
                _explosionEmitter.Emit();
                _sparkTimer = RandomHelper.Next(20f, 60f);
                _explosionEmitter.Position = Vector2.Zero;
            }

            // Self-destruction happens only when no team has won yet; otherwise the sparks simply
            // continue.
            if (_circuitFailureTimer < 0 && Scene.WinnerTeam == Team.None)
            {
                HealthPoints = 0;
                IsDestroyed = true;
            }

            // Adds 1% damping per frame on top of the damping in Update.
            Body.Velocity *= 0.99f;
        }
    }
}
