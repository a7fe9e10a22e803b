/*
 * Keeps a crawler leg planted. Initialize marks the leg as holding, and each Update tests how far
 * the foot has swung, clearing IsHolding and setting IsFinished when the leg should lift. Most
 * releases wait until both neighboring legs are holding, so adjacent legs do not lift together.
 * The one exception is a foot past the hard outer limit.
 */
using WarCrawlers.Actors;
using Microsoft.Xna.Framework;
using Bismuth.Framework;

namespace WarCrawlers.Actors.LegBehaviors
{
    public class HoldLegBehavior : ILegBehavior
    {
		private WarCrawlerLeg _leg = null;
		private float _minAngle = -MathHelper.PiOver2;
		private float _maxAngle = MathHelper.PiOver2;
		private float _outerRadius = 70f;
		private float _outerRadiusMax = 80f;

		public HoldLegBehavior(WarCrawlerLeg leg)
		{
			this._leg = leg;
		}

		public bool IsFinished
		{
			get;
			private set;
		}

		public void Initialize()
		{
			this.IsFinished = false;
			this._leg.IsHolding = true;
		}

		public void Update(GameTime gameTime)
		{
			// The skewed velocity is the reference axis for travel, and the sign of each cross
			// product against it tells whether an offset points backward.
			Vector2 velocityNormal = MathUtil.Skew(this._leg.Crawler.Body.Velocity);
			bool legBehindCrawler = MathUtil.Cross(velocityNormal, this._leg.Crawler.WorldPosition - this._leg.WorldPosition) < 0f;
			bool footBehindLeg = MathUtil.Cross(velocityNormal, this._leg.WorldPosition - this._leg.FootPosition) < 0f;
        
            if (!legBehindCrawler && this._leg.PrevLeg.IsHolding && this._leg.NextLeg.IsHolding)
			{
				Matrix invert = Matrix.Invert(this._leg.WorldTransform);
				Vector2 localFootPosition = Vector2.Transform(this._leg.FootPosition, invert);
				Polar2 polar = Polar2.CreateFromVector(localFootPosition);
				
                // The angle limits are ±π/2 in the leg's local frame. A foot outside them releases
                // the leg, but only when the leg is not behind the crawler and both neighbors
                // hold.
                if (polar.Theta < this._minAngle)
				{
					this.IsFinished = true;
					this._leg.IsHolding = false;
				}
				
                if (polar.Theta > this._maxAngle)
				{
					this.IsFinished = true;
					this._leg.IsHolding = false;
				}
			}
			
            if (footBehindLeg)
			{
				float footDistanceSquared = Vector2.DistanceSquared(this._leg.WorldPosition, this._leg.FootPosition);
				
                // Soft limit: 70 units, compared as 70² + 1 = 4901. It releases the leg only if
                // both neighbors hold, and the return skips the hard check.
                if (footDistanceSquared > this._outerRadius * this._outerRadius + 1f && this._leg.PrevLeg.IsHolding && this._leg.NextLeg.IsHolding)
				{
					this.IsFinished = true;
					this._leg.IsHolding = false;
					return;
				}
				
                // Hard limit: 80 units (6400 squared). It releases the leg even while a neighbor
                // is lifted.
                if (footDistanceSquared > this._outerRadiusMax * this._outerRadiusMax)
				{
					this.IsFinished = true;
					this._leg.IsHolding = false;
				}
			}
		}
    }
}
