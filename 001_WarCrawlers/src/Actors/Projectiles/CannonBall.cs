/*
 * Simulates a cannonball flying along a faked vertical arc. Update moves a height value under
 * gravity, offsets the ball and its shadow by it, and once the height passes back above zero calls
 * Destory and removes the ball from the world. Destory plays a sound, clones the shared MetalSpit
 * template into fragments fired in random directions through Shoot, emits explosion particles,
 * shakes the screen and adds the BlastMark to the scene's world. LoadContent must run before the
 * first Destory so that both templates exist.
 */
namespace WarCrawlers.Actors.Projectiles
{
    using Bismuth.Framework;
    using Bismuth.Framework.Composite;
    using Bismuth.Framework.Content;
    using Bismuth.Framework.Particles;
    using Bismuth.Framework.Physics.Shapes;

    using Microsoft.Xna.Framework;

    using WarCrawlers.Audio;
    using WarCrawlers.Earthquakes;

    public class CannonBall : Projectile
    {
        /// <summary>
        /// Z position of the cannonball. Only for visual effects.
        /// </summary>
        public float PositionZ;

        /// <summary>
        /// Z velocity of the cannonball. Only for visual effects.
        /// </summary>
        public float VelocityZ;

        /// <summary>
        /// Z acceleration of the cannonball. Only for visual effects.
        /// </summary>
        public float GravityZ = 0.3f;

        private INode _cannonBallNode;
        private INode _shadowNode;
        private INode _glowNode;
        
        /// <summary>
        /// Defaults: 2 damage, a circle of radius 5, custom collision and 10 fragments with speeds
        /// from 400 to 1000. ACannon.Setup overwrites the fragment values.
        /// </summary>
        public CannonBall()
        {
            this.Damage = 2;

            Body.Shape = new CircleShape(5f);
            this.Punch = 4f;
            this.RotateToVelocity = false;
            this.UseCustomCollision = true;
            this.IsVisibleTimer = 100;
            
            this.FragmentCount = 10;
            this.FragmentMinVelocity = 400;
            this.FragmentMaxVelocity = 1000;
        }

        public int FragmentCount { get; set; }
        public float FragmentMinVelocity { get; set; }
        public float FragmentMaxVelocity { get; set; }

        public MetalSpit MetalSpit { get; set; }

        public BlastMark BlastMark { get; set; }
        
        public IParticleEmitter ExplosionEmitter { get; private set; }

        public void LoadContent(IContentManager contentManager)
        {
            this.MetalSpit = contentManager.Load<MetalSpit>("Composites/Projectiles/MetalSpit", true);
            ParticleEmitterTree.Bind(this.MetalSpit, this.Game.WarZoneScene.ParticleSystems);

            this.BlastMark = contentManager.Load<BlastMark>("Composites/BlastMark", true);
            ParticleEmitterTree.Bind(this.BlastMark, this.Game.WarZoneScene.ParticleSystems);
        }

        #region Overrides of Projectile

        public override void Initialize()
        {
            this.ExplosionEmitter = NodeTree.Find<IParticleEmitter>(this, "ExplosionEmitter");

            _cannonBallNode = NodeTree.Find(this, "CannonBall");
            _shadowNode = NodeTree.Find(this, "Shadow");
            _glowNode = NodeTree.Find(this, "Glow");

            // Starts moving upward (negative Z) at 200 per second while GravityZ adds 300 per
            // second squared. The arc peaks near -66.7 at about 667 ms and returns to zero at
            // about 1333 ms; frame-by-frame stepping makes these figures approximate.
            VelocityZ = -200f;
        }

        public override void Update(GameTime gameTime)
        {
            float elapsedMilliseconds = (float)gameTime.ElapsedGameTime.TotalMilliseconds;

            // Ground velocity loses 0.5% each frame, so how fast it decays depends on the frame
            // rate rather than on elapsed time.
            this.Body.Velocity *= 0.995f;

            VelocityZ += this.GravityZ * elapsedMilliseconds;
            PositionZ += VelocityZ * elapsedMilliseconds * 0.001f;
            // The glow fades linearly over one second and is clamped at zero.
            _glowNode.Opacity -= elapsedMilliseconds * 0.001f;
            if (_glowNode.Opacity < 0f)
            {
                _glowNode.Opacity = 0f;
            }
            
            // fade is 0 on the ground and grows as the ball rises. The ball moves up by the height
            // and the shadow moves down by the same amount. At the peak of about -66.7, fade is
            // 0.667, so the scale is 0.8*0.333 + 1.5*0.667, about 1.27.
            float fade = -PositionZ / 100f;
            _cannonBallNode.Position = new Vector2(0f, PositionZ);
            _shadowNode.Position = new Vector2(0f, -PositionZ);
            _cannonBallNode.Scale = 0.8f * (1 - fade) + 1.5f * fade;

            // Landing is detected when the height passes back above zero. Destory runs before the
            // removal because Shoot adds the fragments through this ball's World.
            if (PositionZ > 0f)
            {
                this.Destory();
                this.World.Remove(this);
            }

            base.Update(gameTime);
        }

        /// <summary>
        /// Places the given projectile at this ball's world position, gives it the same Owner and
        /// fires it at WorldRotation plus angle, minus a quarter turn, converted from polar form. A
        /// projectile with a positive IsVisibleTimer starts hidden.
        /// </summary>
        public void Shoot(Projectile projectile, float angle, float velocity)
        {
            float rotation = this.WorldRotation + angle;

            Vector2 position = this.WorldPosition;

            projectile.Owner = this.Owner;
            projectile.Position = position;
            projectile.Body.Position = position;
            projectile.Body.Velocity = new Polar2(velocity, rotation - MathHelper.PiOver2).ToVector2();
            projectile.IsVisible = projectile.IsVisibleTimer <= 0f;
            this.World.Add(projectile);
        }
        #endregion

        public override void Destory()
        {
            MainGame.SoundManager.GetCue(SfxNames.Explosion).Play();

            for (int i = 0; i < FragmentCount; i++)
            {
                // Each fragment gets a uniformly random direction over the whole circle and a
                // speed between the min and max. Its spin is proportional to its angle, so it is
                // at most about ±0.031.
                float angle = RandomHelper.Next(-MathHelper.Pi, MathHelper.Pi);
                float velocity = RandomHelper.Next(FragmentMinVelocity, FragmentMaxVelocity);
                
                // Every fragment is a fresh clone of the shared template and is initialized before
                // it is fired.
                MetalSpit metalSpit = this.MetalSpit.Clone<MetalSpit>();
                metalSpit.Initialize();
                metalSpit.RotationVelocity = angle*0.01f;
                this.Shoot(metalSpit, angle, velocity);
            }

            this.ExplosionEmitter.Emit();

            // Earthquake
            this.Game.WarZoneScene.EarthquakeManager.Push(new EarthquakeX(10f));
            this.Game.WarZoneScene.EarthquakeManager.Push(new EarthquakeY(8f));

            // BlastMark
            this.BlastMark.Position = this.Body.Position;
            this.BlastMark.Scale = 0.5f;
            this.BlastMark.Game = this.Game;
            this.BlastMark.SetTimer(10000);
            this.Game.WarZoneScene.World.Add(this.BlastMark);
        }

        public override INode Clone()
        {
            CannonBall cannonBall = new CannonBall();
            this.CopyTo(cannonBall);
            return cannonBall;
        }

        protected override void CopyTo(INode node)
        {
            base.CopyTo(node);

            CannonBall cannonBall = (CannonBall)node;
            cannonBall.FragmentCount = this.FragmentCount;
            cannonBall.FragmentMinVelocity = this.FragmentMinVelocity;
            cannonBall.FragmentMaxVelocity = this.FragmentMaxVelocity;
            cannonBall.MetalSpit = this.MetalSpit;
            // Each copy gets its own BlastMark clone to place, but all copies share one MetalSpit
            // template, which is cloned only when fragments fire.
            cannonBall.BlastMark = this.BlastMark.Clone<BlastMark>();
        }
    }
}
