using Microsoft.Xna.Framework;

using Mortis.src.GameStates;

namespace Mortis.src
{
    /// <summary>
    /// One life carried by the player's flock. The flock adds steering forces each frame; the boid
    /// turns them into velocity, limited to MaxForce per frame and MaxSpeed overall.
    /// </summary>
    public class Boid : MortisObject
    {
        private const float MaxSpeed = 0.8f;
        private const float MaxForce = 0.05f;

        private Vector2 steering;

        public bool Deleted { get; set; }
        public Vector2 LeaderPosition { get; set; }

        public Boid(MortisLevel level, Vector2 position, Vector2 leaderPosition)
            : base(level, position, null, null, null, 0.25f)
        {
            LeaderPosition = leaderPosition;
            CanCollide = false;
            color = Color.LightGreen;
        }

        public void UpdateSteering(Vector2 force)
        {
            steering += force;
        }

        public override void Update(GameTime gameTime)
        {
            if (steering.Length() > MaxForce)
            {
                steering.Normalize();
                steering *= MaxForce;
            }
            velocity += steering;
            if (velocity.Length() > MaxSpeed)
            {
                velocity.Normalize();
                velocity *= MaxSpeed;
            }
            steering = Vector2.Zero;
            base.Update(gameTime);
        }
    }
}
