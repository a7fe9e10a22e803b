/*
 * Satisfied only while the center of the owner's bounding rectangle lies strictly to the right of
 * a fixed x.
 */
namespace Mortis.src.Triggers
{
    using Microsoft.Xna.Framework;
    internal class XGreaterThanTrigger : Trigger
    {
        private int x;

        public XGreaterThanTrigger(int x)
        {
            this.x = x;
        }

        public override bool IsSatisfied(MortisObject owner)
        {
            // Strict comparison: a center exactly at x does not satisfy.
            return owner.BoundingRectangle.Center.X > x;
        }
    }
}
