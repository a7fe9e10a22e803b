/*
 * Animates one crawler leg. A state machine alternates hold and move behaviors and switches to a
 * fold behavior while the crawler moves fast; the behaviors receive this leg, and the leg reads
 * its FootPosition and ShadowPosition world points. Each Update maps those points into the Joint's
 * local space, places a knee between the leg origin and the foot, and then rotates and stretches
 * the upper and lower segments to span joint, knee and foot. Initialize must run first to find the
 * named child nodes and the root crawler.
 */
namespace WarCrawlers.Actors
{
    using Bismuth.Framework;
    using Bismuth.Framework.Composite;
    using Bismuth.Framework.Primitives;
    using Bismuth.Framework.Sprites;

    using Microsoft.Xna.Framework;

    using WarCrawlers.Actors.LegBehaviors;

    public class WarCrawlerLeg : Actor
    {
        #region Constructors and Destructors

        /// <summary>
        /// The three behaviors are built once and reused; hold is the starting state and is
        /// initialized here.
        /// </summary>
        public WarCrawlerLeg()
        {
            _holdBehavior = new HoldLegBehavior(this);
            _moveBehavior = new MoveLegBehavior(this);
            _foldBehavior = new FoldLegBehavior(this);

            _currentBehavior = _holdBehavior;
            _currentBehavior.Initialize();
        }

        #endregion

        #region Fields

        public Vector2 FootPosition;

        public Vector2 ShadowPosition;
        
        /// <summary>
        /// Stays false until ActivateLegSimulation is called. Until then, each Update pins the foot
        /// 40 units along its parent's X axis.
        /// </summary>
        private bool _isLegSimulationEnabled;

        private ILegBehavior _currentBehavior;
        private HoldLegBehavior _holdBehavior;
        private MoveLegBehavior _moveBehavior;
        private FoldLegBehavior _foldBehavior;

        #endregion

        #region Public Properties
        public INode Foot { get; set; }

        public INode Knee { get; set; }

        public INode Joint { get; set; }

        public INode LegLower { get; set; }

        public INode LegUpper { get; set; }

        public INode Shadow { get; set; }

        public WarCrawler Crawler { get; set; }

        public WarCrawlerLeg PrevLeg { get; set; }

        public WarCrawlerLeg NextLeg { get; set; }

        public bool IsHolding { get; set; }

        #endregion

        #region Public Methods and Operators

        public override void Initialize()
        {
            this.Foot = NodeTree.Find(this, "Foot");
            this.Knee = NodeTree.Find(this, "Knee");
            this.Joint = NodeTree.Find(this, "Joint");
            this.LegLower = NodeTree.Find(this, "LegLower");
            this.LegUpper = NodeTree.Find(this, "LegUpper");
            this.Shadow = NodeTree.Find(this, "Shadow");
            this.Crawler = (WarCrawler)NodeTree.GetRoot(this);
        }

        public void ActivateLegSimulation()
        {
            // Seeds the simulated positions from the foot's current world spot, so turning on the
            // simulation causes no jump.
            this.FootPosition = this.Foot.GetWorldPosition();
            this.ShadowPosition = this.FootPosition;
            _isLegSimulationEnabled = true;
        }

        public void SetFootPosition(float distance)
        {
            this.Foot.Position = new Vector2(distance, 0f);
            this.FootPosition = this.Foot.GetWorldPosition();
            this.ShadowPosition = this.FootPosition;
        }

        public override void Update(GameTime gameTime)
        {
            if (_isLegSimulationEnabled)
            {
                // Fast movement takes over from any state, and Initialize runs only on entry.
                // While the leg folds, IsFoldingIn tracks IsMovingFast each frame, so after the
                // crawler slows the fold behavior keeps running with IsFoldingIn false until it
                // finishes.
                if (this.Crawler.IsMovingFast && _currentBehavior != _foldBehavior)
                {
                    _currentBehavior = _foldBehavior;
                    _currentBehavior.Initialize();
                }
                
                if (_currentBehavior == _foldBehavior)
                {
                    _foldBehavior.IsFoldingIn = this.Crawler.IsMovingFast;
                }
                
                _currentBehavior.Update(gameTime);

                // A finished hold is followed by move, and a finished move or fold returns to
                // hold.
                if (_currentBehavior.IsFinished)
                {
                    if (_currentBehavior == _holdBehavior)
                    {
                        _currentBehavior = _moveBehavior;
                    }
                    else
                    {
                        _currentBehavior = _holdBehavior;
                    }
                  
                    _currentBehavior.Initialize();
                }
            }
            else
            {
                this.SetFootPosition(40f);
            }

            // Inverting the Joint's world transform maps world points into the joint-local space
            // that Foot, Shadow and Knee are placed in.
            Matrix transform = Matrix.Invert(this.Joint.GetWorldTransform());
            this.Foot.Position = Vector2.Transform(this.FootPosition, transform);
            this.Shadow.Position = Vector2.Transform(this.ShadowPosition, transform);

            // The knee starts 60% of the way from the leg origin to the foot and is raised by a
            // lift that shrinks linearly from 16 at zero foot distance to 0 at 80, times
            // WorldScale. For example, a foot 40 away at scale 1 raises the knee by 8.
            Vector2 kneePosition = (this.WorldPosition * 0.4f) + (this.FootPosition * 0.6f);
            float tmp = ((1 - (this.Foot.Position.Length() / 80f)) * 16f) * this.WorldScale;

            // Feet farther than 80 would give a negative lift, which this clamps to zero.
            if (tmp < 0)
            {
                tmp = 0f;
            }

            kneePosition.Y -= tmp;

            this.Knee.Position = Vector2.Transform(kneePosition, transform);

            this.LegLower.Position = this.Foot.Position;
            this.LegLower.Rotation = Polar2.CreateFromVector(this.Foot.Position - this.Knee.Position).Theta;
            // Each segment sprite's ScaleX is its length minus 6, divided by 10, so a 46-long
            // segment gets 4. Children[0] must exist.
            this.LegLower.Children[0].ScaleX = ((this.Foot.Position - this.Knee.Position).Length() - 6f) / 10;

            this.LegUpper.Position = this.Knee.Position;
            // The joint is the local origin, so the knee's own angle is the upper segment's
            // direction.
            this.LegUpper.Rotation = Polar2.CreateFromVector(this.Knee.Position).Theta;
            this.LegUpper.Children[0].ScaleX = (this.Knee.Position.Length() - 6f) / 10f;
        }

        public void Draw(PrimitiveBatch primitiveBatch)
        {
            PrimitiveBrush brush = new PrimitiveBrush
                {
                    BorderAlignment = BorderAlignment.Center, 
                    BorderThickness = 4f, 
                    FillColor = Color.Transparent, 
                    BorderColor = Color.Red
                };
        }
        #endregion
    }
}
