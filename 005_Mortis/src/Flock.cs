using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;

using Mortis.src.GameStates;

namespace Mortis.src
{
    /// <summary>
    /// Keeps the drained life that trails the player as a list of boids steered toward a point
    /// floating above the player's head.
    /// </summary>
    public class Flock : MortisObject
    {
        public int LifeNumber
        {
            get { return lifes.Count; }
        }

        public IList<MortisObject> Boids
        {
            get { return lifes; }
        }

        /// <summary>
        /// Puts the leader point 100 units above the top-center of the player's bounding box.
        /// </summary>
        private static Vector2 floatingOffset = new Vector2(0, -100);
        private static float MaxSpeed = 0.8f;

        private IList<MortisObject> lifes = new List<MortisObject>();

        private float SeparatingRadius = 100;
        private float SlowingDistance = 100;
        private float LeaderAheadDistance = 200;

        private Vector2 leaderPosition;
        private Vector2 leaderDirection;

        public Flock(MortisLevel level)
            : base(level)
        {
        }

        public override void Initialize()
        {
            base.Initialize();

            Point center = level.player.BoundingRectangle.Center;
            // The leader sits at the top of the player box, not its center, plus the floating
            // offset.
            leaderPosition = floatingOffset + new Vector2(center.X, center.Y - level.player.BoundingRectangle.Height / 2);
            leaderDirection = level.player.Velocity;

            // the player is not moving so we arbitrarily use the direction where his neck is facing
            if (leaderDirection.Length() < 0.001)
            {
                // Maps facing right to a direction of (-1, 0) and facing left to (1, 0), so the
                // flock defaults to a point on the side opposite the player's facing.
                int right = (level.player.IsFacingRight() ? 0 : 1);
                leaderDirection = new Vector2(2 * right - 1, 0);
            }
        }

        private Vector2 ComputeLeaderDirection(Vector2 leaderVelocity)
        {
            Vector2 direction = leaderVelocity;
            // Normalizing a zero vector yields NaN components, so the result is used only when the
            // velocity is not near zero.
            direction.Normalize();
            // Below 0.001 the previous leader direction is kept, so a player who stops keeps the
            // flock on the last heading.
            return (leaderVelocity.Length() < 0.001 ? leaderDirection : direction);
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            Point center = level.player.BoundingRectangle.Center;
            leaderPosition = floatingOffset + new Vector2(center.X, center.Y - level.player.BoundingRectangle.Height / 2);
            leaderDirection = ComputeLeaderDirection(level.player.Velocity);

            UpdateBoids(gameTime);
        }

        /** Add a Life element form the player
         * The position is the position of the player neck
         */
        public void AddLife(Vector2 position)
        {
            // A boid is added only while the count is at most the player's life force, so the
            // count can reach at most one above it.
            if (LifeNumber <= level.player.GetLifeForce())
            {
                Boid b = new Boid(level, position, leaderPosition);
                b.Initialize();

                lifes.Add(b);
            }
        }

        /** Remove a Life element toward a MortisObject
         * 
         */
        public void RemoveLife(Vector2 position)
        {
            // Removal starts only when the flock holds at least as many unmarked boids as the life
            // force, and always takes the oldest unmarked boid first.
            int alive = lifes.Count(l => !((Boid)l).Deleted);
            if (alive > 0 && alive >= level.player.GetLifeForce())
            {
                // The boid is only marked here; it stays in the list and flies toward the target
                // until UpdateBoids removes it within 30 units of it.
                Boid boid = (Boid)lifes.First(l => !((Boid)l).Deleted);
                boid.Deleted = true;
                // A deleted boid keeps this target, because UpdateBoids stops overwriting
                // LeaderPosition for deleted boids.
                boid.LeaderPosition = position;
            }
        }

        private void UpdateBoids(GameTime gameTime)
        {
            Vector2 forwardBoundingCircle = leaderDirection;
            forwardBoundingCircle.Normalize();
            // The avoidance zone is a circle of radius LeaderAheadDistance centered 200 units
            // ahead of the leader along its heading.
            Vector2 leaderAhead = leaderPosition + forwardBoundingCircle * LeaderAheadDistance;

            // Boids are removed after the loop, because removing from the list while enumerating
            // it would throw.
            IList<MortisObject> isNear = new List<MortisObject>();
            foreach (Boid b in lifes)
            {
                if (!b.Deleted)
                {
                    b.LeaderPosition = leaderPosition;
                }
                else if ((b.Position - b.LeaderPosition).Length() < 30)
                {
                    isNear.Add(b);
                }

                // SEEK leader
                Vector2 desiredVelocity = b.LeaderPosition - b.Position;

                float distance = desiredVelocity.Length();
                // Arrival: full MaxSpeed beyond SlowingDistance, scaled linearly inside it; at 50
                // units the speed is 0.8 * 50 / 100 = 0.4.
                float speed = Math.Min(MaxSpeed, MaxSpeed * (distance / SlowingDistance));

                // SLOWING DOWN around leader
                if (desiredVelocity.Length() > 0.001)
                {
                    desiredVelocity.Normalize();
                }
                desiredVelocity *= speed;
                // Steering is the desired velocity minus the current one, so a boid already moving
                // as desired gets no push.
                b.UpdateSteering(desiredVelocity - b.Velocity);

                // SEPARATION
                Vector2 avgSeparation = Vector2.Zero;
                int count = 0;
                foreach (Boid other in lifes)
                {
                    if (!other.Equals(b))
                    {
                        Vector2 difference;
                        // Two boids at exactly the same position give a zero difference with no
                        // direction, so such a neighbour is skipped rather than divided by zero.
                        Vector2 differenceValue = difference = b.Position - other.Position;
                        if (differenceValue.Length() < SeparatingRadius && differenceValue.Length() > 0.001)
                        {
                            // Each close neighbour adds a unit vector pointing away from it, so a
                            // near one pushes no harder than a far one.
                            avgSeparation += difference / difference.Length();
                            count++;
                        }
                    }
                }

                if (count > 0)
                {
                    avgSeparation /= count;
                    if (avgSeparation.Length() > 0.001)
                    {
                        avgSeparation.Normalize();
                    }
                }
                // Separation is a unit vector or zero, added on top of the seek steering of this
                // frame.
                b.UpdateSteering(avgSeparation);

                // AVOIDANCE
                Vector2 diff2 = b.Position - leaderAhead;

                // if the boid is on the path of the leader
                if (diff2.Length() < LeaderAheadDistance)
                {
                    // if the boid is in the center
                    if (diff2.Length() < 0.001)
                    {
                        // Falls back to the leader position so the push direction below is defined
                        // when the boid sits exactly on the ahead point.
                        diff2 = b.Position - leaderPosition;
                    }

                    float toAdd = diff2.Length();
                    diff2.Normalize();
                    // The push is the unit direction divided by distance, so it grows as the boid
                    // gets closer to the leader's path.
                    b.UpdateSteering(diff2 / toAdd);
                }

                b.Update(gameTime);
            }

            // clear all the lifes near the leader
            foreach (Boid b in isNear)
            {
                lifes.Remove(b);
            }
        }
    }
}
