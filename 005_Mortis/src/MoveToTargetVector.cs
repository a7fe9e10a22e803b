using Microsoft.Xna.Framework;

namespace Mortis.src
{
    /// <summary>
    /// Moves toward a fixed point of the level.
    /// </summary>
    public class MoveToTargetVector : MoveToTarget
    {
        private Vector2 target;

        public MoveToTargetVector(Vector2 target)
            : this(target, null, null, null)
        {
        }

        public MoveToTargetVector(Vector2 target, bool? xOnly, float? speed, bool? endOnClose)
            : base(xOnly, speed, endOnClose)
        {
            this.target = target;
        }

        protected override Vector2 TargetPosition(MortisObject owner)
        {
            return target;
        }
    }
}
