/*
 * Reports whether the owner is near a named object from its level's object register. It compares
 * the Euclidean distance between the centers of the two bounding rectangles against a fixed,
 * non-negative threshold.
 */
namespace Mortis.src.Triggers
{
    using Microsoft.Xna.Framework;
    using System;
    internal class ObjectCloseTrigger : Trigger
    {
        private float triggerDistance;

        private string targetObjectName;

        public ObjectCloseTrigger(string targetObjectName, float triggerDistance)
        {
            if (targetObjectName == null)
            {
                throw new ArgumentNullException("targetObject", "targetObject must not be null.");
            }
            if (triggerDistance < 0)
            {
                throw new ArgumentException("triggerDistance must be non-negative", "triggerDistance");
            }
            this.targetObjectName = targetObjectName;
            this.triggerDistance = triggerDistance;
        }

        public override bool IsSatisfied(MortisObject owner)
        {
            MortisObject test = owner.level.ObjectRegister[targetObjectName];
            // The comparison is inclusive: with centers (0,0) and (3,4), the distance is 5, so a
            // threshold of 5 is satisfied. A threshold of 0 is satisfied only when the centers
            // coincide.
            return Vector2.Distance(owner.BoundingRectangle.Center.ToVector(), test.BoundingRectangle.Center.ToVector()) <= triggerDistance;
        }
    }
}
