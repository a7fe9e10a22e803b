/*
 * Eases one crawler leg's foot between where it stood when Initialize ran and a fixed point at (2,
 * 0) in the joint parent's local space, so the foot moves along with the crawler. While
 * IsFoldingIn is true, each Update advances progress toward the folded point and holds it there.
 * Once IsFoldingIn is false, progress runs back, and IsFinished is set when the foot is home
 * again.
 */
using Microsoft.Xna.Framework;

using Bismuth.Framework.Composite;
using Bismuth.Framework.Animations.EasingFunctions;

namespace WarCrawlers.Actors.LegBehaviors
{
    public class FoldLegBehavior : ILegBehavior
    {
        public bool IsFoldingIn { get; set; }
        public bool IsFinished { get; private set; }

        private WarCrawlerLeg _leg;
        private Vector2 _fromPosition;
        private Vector2 _toPosition;
        private float _moveAnimation;
        private IEasingFunction _ease = new SineEase();

        public FoldLegBehavior(WarCrawlerLeg leg)
        {
            _leg = leg;
            _ease.EasingMode = EasingMode.EaseInOut;
        }

        public void Initialize()
        {
            IsFinished = false;
            _fromPosition = _leg.Foot.Position;
            // Both end points are in the joint parent's local space and are mapped to world space
            // on every update.
            _toPosition = new Vector2(2.0f, 0.0f);
            _moveAnimation = 0;
        }

        public void Update(GameTime gameTime)
        {
            Vector2 animatedPosition = new Vector2();
            animatedPosition.X = _ease.Ease(_moveAnimation, _fromPosition.X, _toPosition.X);
            animatedPosition.Y = _ease.Ease(_moveAnimation, _fromPosition.Y, _toPosition.Y);

            _leg.FootPosition = Vector2.Transform(animatedPosition, NodeTree.GetWorldTransform(_leg.Joint.Parent));
            _leg.ShadowPosition = _leg.FootPosition;

            // Progress moves a fixed 0.1 per call rather than by elapsed time, so a full fold
            // takes about ten updates whatever the frame rate.
            if (IsFoldingIn)
            {
                _moveAnimation += 0.1f;
                
                // Clamping snaps the foot exactly onto the end point instead of leaving it where
                // the last float step overshot.
                if (_moveAnimation > 1)
                {
                    _moveAnimation = 1;
                    _leg.FootPosition = Vector2.Transform(_toPosition, NodeTree.GetWorldTransform(_leg.Joint.Parent));
                    _leg.ShadowPosition = _leg.FootPosition;
                }
            }
            else
            {
                _moveAnimation -= 0.1f;

                if (_moveAnimation < 0)
                {
                    _moveAnimation = 0;
                    _leg.FootPosition = Vector2.Transform(_fromPosition, NodeTree.GetWorldTransform(_leg.Joint.Parent));
                    _leg.ShadowPosition = _leg.FootPosition;
                    IsFinished = true;
                }
            }
        }
    }
}
