using Microsoft.Xna.Framework;

namespace Mortis.src.Responses
{
    /// <summary>
    /// Stops the owner where it is.
    /// </summary>
    class StopMoveToTargetResponse : Response
    {
        public override void Respond(MortisObject owner)
        {
            owner.moveToTarget = null;
            owner.Velocity = Vector2.Zero;
        }
    }
}
