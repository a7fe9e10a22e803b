using Microsoft.Xna.Framework;

namespace Mortis.src
{
    /// <summary>
    /// Steers an object toward a target at a given speed (pixels per millisecond), along x only
    /// when xOnly is set (gravity keeps the y speed then). Within CloseDistance of the target the
    /// object stops; with endOnClose it also drops the target.
    /// </summary>
    public abstract class MoveToTarget
    {
        public const float DefaultSpeed = 0.2f;
        public const float CloseDistance = 20;

        protected bool xOnly;
        protected float speed;
        protected bool endOnClose;

        protected MoveToTarget(bool? xOnly, float? speed, bool? endOnClose)
        {
            this.xOnly = xOnly ?? false;
            this.speed = speed ?? DefaultSpeed;
            this.endOnClose = endOnClose ?? false;
        }

        protected abstract Vector2 TargetPosition(MortisObject owner);

        public Vector2 AdjustedVelocity(MortisObject owner, Vector2 ownerCenter, Vector2 velocity)
        {
            Vector2 toTarget = TargetPosition(owner) - ownerCenter;
            if (xOnly)
                toTarget.Y = 0;

            if (toTarget.Length() <= CloseDistance)
            {
                if (endOnClose)
                    owner.moveToTarget = null;
                return xOnly ? new Vector2(0, velocity.Y) : Vector2.Zero;
            }

            toTarget.Normalize();
            toTarget *= speed;
            if (xOnly)
                toTarget.Y = velocity.Y;
            return toTarget;
        }
    }
}
