/*
 * Projectile dealing 15 damage and 10 punch that lasts only as long as its Disappear animation.
 * Each Update advances that animation and removes the ray from the world once it reports Finished,
 * so Disappear must be set before the first Update.
 */
namespace WarCrawlers.Actors.Projectiles
{
    using Bismuth.Framework.Animations;
    using Bismuth.Framework.Composite;

    using Microsoft.Xna.Framework;

    public class FusionRay : Projectile
    {
        public Animation Disappear { get; set; }

        public FusionRay()
        {
            this.UseCustomCollision = true;
            
            this.Damage = 15;
            this.Punch = 10;
        }

        public override void Update(GameTime gameTime)
        {
            this.Disappear.Update(gameTime);

            if (this.Disappear.State == AnimationState.Finished)
            {
                this.World.Remove(this);
            }
        }

        public override INode Clone()
        {
            INode node = new FusionRay();

            this.CopyTo(node);

            return node;
        }

        protected override void CopyTo(INode node)
        {
            base.CopyTo(node);

            FusionRay fusionRay = (FusionRay)node;
        }
    }
}
