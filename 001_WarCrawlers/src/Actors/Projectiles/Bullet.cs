/*
 * A small projectile with a 3-unit circle body and fixed damage, punch and collision-check count.
 * Clone builds a new Bullet and copies the base projectile state into it through CopyTo.
 */
using Microsoft.Xna.Framework;
using Bismuth.Framework.Animations;
using Bismuth.Framework.Physics.Shapes;
using Bismuth.Framework.Loaders;
using Bismuth.Framework.Common;
using Bismuth.Framework.Xml;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Animations.Timelines;

namespace WarCrawlers.Actors.Projectiles
{
    public class Bullet : Projectile
    {
        public Bullet()
        {
            Damage = 2.0f;
            Body.Shape = new CircleShape(3.0f);
            Punch = 4.0f;
            CollisionCheckCount = 6;
        }

        public override INode Clone()
        {
            INode bullet = new Bullet();
            CopyTo(bullet);
            return bullet;
        }

        protected override void CopyTo(INode node)
        {
            base.CopyTo(node);

            // The cast throws InvalidCastException if the node is not a Bullet. Only base-class
            // state is copied.
            var _ = (Bullet)node;
        }
    }
}
