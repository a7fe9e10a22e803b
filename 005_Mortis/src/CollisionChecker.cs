using Mortis.src.GameStates;

namespace Mortis.src
{
    /// <summary>
    /// Finds what an object runs into: the platforms and the interactive objects that collide
    /// (living ones, or those set to always collide), and separately the door.
    /// </summary>
    public class CollisionChecker
    {
        private MortisLevel level;

        public CollisionChecker(MortisLevel level)
        {
            this.level = level;
        }

        public MortisObject CheckCollision(MortisObject obj)
        {
            foreach (MortisObject platform in level.Platforms)
            {
                if (platform != obj && platform.CanCollide && platform.BoundingRectangle.Intersects(obj.BoundingRectangle))
                    return platform;
            }
            foreach (MortisObject other in level.Objects)
            {
                InteractiveMortisObject interactive = other as InteractiveMortisObject;
                if (other != obj && interactive != null && interactive.Collides
                    && other.BoundingRectangle.Intersects(obj.BoundingRectangle))
                    return other;
            }
            return null;
        }

        public bool CheckCollisionWithDoor(MortisObject obj)
        {
            return level.door != null && level.door != obj && level.door.BoundingRectangle.Intersects(obj.BoundingRectangle);
        }
    }
}
