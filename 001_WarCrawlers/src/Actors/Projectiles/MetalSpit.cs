/*
 * A projectile that hops along a simulated height axis: gravity pulls it down to ground level and
 * it bounces back with reduced speed. Its opacity fades near the end, and its glow swaps between
 * two opposite ramps. The damage and knockback it deals shrink from full values at launch toward
 * "far" values at expiry. Initialize rolls the random launch values and restarts the countdown.
 * The projectile removes itself from the World once the countdown ends. Clone copies only the four
 * tunables.
 */
using System;
using System.Collections.Generic;
using Bismuth.Framework;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Content;
using Bismuth.Framework.Particles;
using Bismuth.Framework.Physics.Shapes;
using Bismuth.Framework.Sprites;
using Microsoft.Xna.Framework;

namespace WarCrawlers.Actors.Projectiles
{
    public class MetalSpit : Projectile
    {
        private INode _rotationNode;
        private INode _shadowNode;
        private INode _metalSpitNode;
        private Sprite _glowNode;

        /// <summary>
        /// Simulated height. Negative values are above the ground, and any value above zero counts
        /// as reaching it.
        /// </summary>
        public float PositionZ;
        public float VelocityZ;
        public float RotationVelocity;

        private IParticleEmitter _sparkEmitter;

        public float Duration { get; set; }
        public float Damping { get; set; }
        public float DamageFar { get; set; }
        public float PunchFar { get; set; }

        /// <summary>
        /// Countdown in milliseconds. Initialize resets it from Duration, so a Duration changed
        /// after construction still takes effect.
        /// </summary>
        private float _timer = 2500;

        /// <summary>
        /// Added to VelocityZ once per millisecond. VelocityZ itself is per second, since Update
        /// scales it by 0.001 before moving PositionZ.
        /// </summary>
        public float GravityZ = 0.5f;


        public MetalSpit()
        {
            Duration = 2500;
            Damping = 0.97f;
            DamageFar = 1;
            PunchFar = 0.2f;
          
            Bounce = true;
            RotateToVelocity = false;
            Body.Shape = new CircleShape(5);
            // An elasticity of 1 keeps full speed on bounces that are resolved with this body's
            // elasticity.
            Body.Elasticity = 1;
            CollisionCheckCount = 3;
        }

        public override void Initialize()
        {
            _timer = Duration;
            _sparkEmitter = NodeTree.Find<IParticleEmitter>(this, "SparkEmitter");
            _rotationNode = NodeTree.Find(this, "Rotation");
            _shadowNode = NodeTree.Find(this, "Shadow");
            _metalSpitNode = NodeTree.Find(this, "MetalSpit");
            _glowNode = NodeTree.Find<Sprite>(this, "Glow");

            // A negative VelocityZ launches the spit upward. With -300 and GravityZ 0.5 (500 per
            // second squared), it rises for about 0.6 s to roughly 90 pixels.
            VelocityZ = RandomHelper.Next(-300f, -150f);
            RotationVelocity = RandomHelper.Next(-0.02f, 0.02f);

            _metalSpitNode.Rotation = RandomHelper.Next(-MathHelper.Pi, MathHelper.Pi);

            Scale = RandomHelper.Next(0.8f, 1.2f);

        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            float halfDuration = Duration*0.2f;
            float glowDuration = Duration*0.4f;
            float dt = (float) gameTime.ElapsedGameTime.TotalMilliseconds;

            // Damping is applied once per frame rather than per millisecond, so the slowdown
            // depends on the frame rate.
            Body.Velocity *= Damping;

            VelocityZ += GravityZ*dt;
            PositionZ += VelocityZ*dt*0.001f;

            // Opacity stays at 1 until the last 20% of Duration, then fades linearly. With
            // Duration 2500, halfDuration is 500, so at 250 ms left the opacity is 0.5.
            Opacity = _timer/halfDuration;
            if (Opacity > 1)
                Opacity = 1;



            if (PositionZ > 0)
            {
                // Reaching the ground reflects the height velocity with 0.8 restitution and halves
                // the spin, which gives shrinking hops.
                VelocityZ = -VelocityZ*0.8f;
                PositionZ = 0;
                RotationVelocity *= 0.5f;
                PostDraw = true;
            }

            // Glow opacity falls from 2 at launch to 0 when 20% of Duration remains. The alpha set
            // below rises from 0 to 1 over the first 40%.
            _glowNode.Opacity = _timer/glowDuration - 0.5f;

            Vector4 color = _glowNode.Color.ToVector4();
            color.W = (Duration - _timer)/glowDuration;
            _glowNode.Color = new Color(color);

            _metalSpitNode.Position = new Vector2(0, PositionZ);
            _metalSpitNode.Rotation += RotationVelocity*dt;

            // The shadow moves opposite to the lifted sprite and sits at an offset of (-2, 2) at
            // ground level.
            _shadowNode.Position = new Vector2(-2, 2 - PositionZ);

            _timer -= dt;
            // Removal happens on the first frame the countdown drops below zero.
            if (_timer < 0)
            {
                World.Remove(this);
            }
        }

        public override INode Clone()
        {
            INode copy = new MetalSpit();
            CopyTo(copy);
            return copy;
        }

        /// <summary>
        /// Copies only the tunables. The timer, height and spin are not copied; Initialize sets the
        /// timer and spin again.
        /// </summary>
        protected override void CopyTo(INode node)
        {
            base.CopyTo(node);
            MetalSpit copy = (MetalSpit)node;
            copy.Duration = Duration;
            copy.Damping = Damping;
            copy.DamageFar = DamageFar;
            copy.PunchFar = PunchFar;
        }

        public override float ComputeDamage()
        {
            // Damage runs from full Damage at launch down to DamageFar at expiry. With Damage 10
            // and DamageFar 1, the halfway point gives 5.5.
            float timeRatio = _timer/Duration;
            return MathHelper.Lerp(DamageFar, Damage, timeRatio);
        }

        public override Vector2 ComputePunch()
        {
            float timeRatio = _timer/Duration;
            // The push points along the current velocity. Its strength follows the same ramp as
            // the damage, from Punch down to PunchFar.
            return Vector2.Normalize(Body.Velocity)*MathHelper.Lerp(PunchFar, Punch, timeRatio);
        }

        public override void Collision()
        {
            // Each hit replays the impact sound, picks a new spin and emits sparks.
            MainGame.SoundManager.GetCue("MetalHit").Play();
            RotationVelocity = RandomHelper.Next(-0.05f, 0.05f);
            _sparkEmitter.Emit();
        }
    }
}
