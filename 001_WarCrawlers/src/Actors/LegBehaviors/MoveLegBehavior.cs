/*
 * Plans and animates one step of a crawler leg. Initialize picks a landing point from the body's
 * velocity and the leg's place on the body. Each Update then eases the foot there while lifting it
 * above its shadow. Both end points are stored in the joint parent's local space so the foot
 * travels with the crawler mid-step, and IsFinished is set when the step lands or the body stops.
 */
using System;

using Microsoft.Xna.Framework;

using Bismuth.Framework;
using Bismuth.Framework.Animations.EasingFunctions;
using Bismuth.Framework.Composite;

namespace WarCrawlers.Actors.LegBehaviors
{
    public class MoveLegBehavior : ILegBehavior
    {
        public bool IsFinished { get; private set; }

        private WarCrawlerLeg _leg;
        private Vector2 _fromPosition;
        private Vector2 _toPosition;
        private float _moveAnimation;
        private float _innerRadius = 30;
        private float _outerRadius = 80;
        private IEasingFunction _ease = new SineEase();

        public MoveLegBehavior(WarCrawlerLeg leg)
        {
            _leg = leg;
            _ease.EasingMode = EasingMode.EaseInOut;
        }

        public void Initialize()
        {
            IsFinished = false;
            FindFootPosition();
        }

        private void FindFootPosition()
        {
            Vector2 velocity = _leg.Crawler.Body.Velocity;
            // With zero velocity there is no direction to step in; the method returns with the
            // earlier end points kept, and Update then finishes at once because the velocity is
            // still zero.
            if (velocity == Vector2.Zero)
            {
                Console.WriteLine("Should not reach here!");
                return;
            }

            // The sign of this cross product splits legs by which side of the crawler centre they
            // sit on along the line of motion; one group reaches a short way back against the
            // motion, the other reaches far out along it.
            if (MathUtil.Cross(MathUtil.Skew(velocity), _leg.Crawler.WorldPosition - _leg.WorldPosition) < 0)
            {
                float factor = 0.4f;
                // WrapAngle keeps the difference within -pi..pi, so the scaled angle stays within
                // 0.4 pi of the leg's facing; a 1 radian difference aims the foot 0.4 radians off
                // the leg axis at radius 30, then leads it by a fifth of the velocity.
                float angle = MathHelper.WrapAngle(Polar2.CreateFromVector(-velocity).Theta - _leg.WorldRotation);
                Vector2 footPosition = Vector2.Transform(new Polar2(_innerRadius, angle * factor).ToVector2(), _leg.WorldTransform);
                _toPosition = footPosition + (velocity * 0.2f);
            }
            else
            {
                float factor = 0.6f;
                float angle = MathHelper.WrapAngle(Polar2.CreateFromVector(velocity).Theta - _leg.WorldRotation);
                Vector2 footPosition = Vector2.Transform(new Polar2(_outerRadius, angle * factor).ToVector2(), _leg.WorldTransform);
                _toPosition = footPosition;
            }

            _fromPosition = _leg.FootPosition;

            // Storing both ends in the parent's local space lets each Update re-map them through
            // the current transform.
            Matrix invParentJointWorldTransform = Matrix.Invert(NodeTree.GetWorldTransform(_leg.Joint.Parent));
            _fromPosition = Vector2.Transform(_fromPosition, invParentJointWorldTransform);
            _toPosition = Vector2.Transform(_toPosition, invParentJointWorldTransform);

            _moveAnimation = 0;
        }

        public void Update(GameTime gameTime)
        {
            Vector2 animatedPosition = new Vector2();
            animatedPosition.X = _ease.Ease(_moveAnimation, _fromPosition.X, _toPosition.X);
            animatedPosition.Y = _ease.Ease(_moveAnimation, _fromPosition.Y, _toPosition.Y);

            _leg.FootPosition = Vector2.Transform(animatedPosition, NodeTree.GetWorldTransform(_leg.Joint.Parent));
            // The shadow is placed before the lift so it stays on the ground under the foot.
            _leg.ShadowPosition = _leg.FootPosition;

            // Doubling progress makes the eased lift reach its full 20 units within the first half
            // of the step.
            float animation = _moveAnimation * 2f;
            _leg.FootPosition.Y -= _ease.Ease(animation) * 20;

            _moveAnimation += 0.1f;

            if (_moveAnimation > 1)
            {
                _moveAnimation = 1;
                _leg.FootPosition = Vector2.Transform(_toPosition, NodeTree.GetWorldTransform(_leg.Joint.Parent));
                _leg.ShadowPosition = _leg.FootPosition;
                IsFinished = true;
            }

            if (_leg.Crawler.Body.Velocity == Vector2.Zero)
            {
                IsFinished = true;
            }
        }
    }
}
