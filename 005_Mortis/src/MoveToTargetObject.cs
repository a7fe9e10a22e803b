using Microsoft.Xna.Framework;

namespace Mortis.src
{
    /// <summary>
    /// Moves toward the centre of another object, given directly or by its register key (looked
    /// up when first needed, since the level file names objects that may be read later).
    /// </summary>
    public class MoveToTargetObject : MoveToTarget
    {
        private MortisObject target;
        private string targetName;

        public MoveToTargetObject(MortisObject target)
            : base(null, null, null)
        {
            this.target = target;
        }

        public MoveToTargetObject(string targetName, bool? xOnly, float? speed, bool? endOnClose)
            : base(xOnly, speed, endOnClose)
        {
            this.targetName = targetName;
        }

        protected override Vector2 TargetPosition(MortisObject owner)
        {
            target = target ?? owner.level.ObjectRegister[targetName];
            return target.BoundingRectangle.Center.ToVector();
        }
    }
}
