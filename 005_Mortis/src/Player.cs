using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Mortis.src.GameStates;

namespace Mortis.src
{
    /// <summary>
    /// Death, whom the player steers: left/right (arrows or A/D) to walk, up, W or space to jump,
    /// gravity when off the ground, stopped by platforms and living objects. The life force it
    /// takes trails it as a flock of boids and can be given back. It enters the door when the
    /// door is open, and is killed when it falls below the level.
    /// </summary>
    public class Player : InteractiveMortisObject
    {
        public delegate void KilledEventHandler(object sender);
        public event KilledEventHandler Killed;

        private const float Speed = 0.35f;
        private const float JumpSpeed = 1.0f;
        private const float Gravity = 0.003f;
        private const float MaxFallSpeed = 1.5f;

        private int lifeForce;
        private bool facingRight = true;
        private bool killed;
        private Flock flock;

        public Flock Flock { get { return flock; } }

        public Player(MortisLevel level, Vector2 position)
            : base(level, position)
        {
            Acceleration = new Vector2(0, Gravity);
            // A single-frame state animation of Death's own texture.
            stateInfoAlive = new AnimationInfo(new AnimationSlice(0, 0), textureString, 1, 1, true, false, 10, false);
        }

        public override void Initialize()
        {
            base.Initialize();
            flock = new Flock(level);
            flock.Initialize();
        }

        public int GetLifeForce()
        {
            return lifeForce;
        }

        public bool IsFacingRight()
        {
            return facingRight;
        }

        public void TakeLife(Vector2 position)
        {
            lifeForce++;
            flock.AddLife(position);
        }

        public bool tryGiveLife(Vector2 position)
        {
            if (lifeForce <= 0)
                return false;
            lifeForce--;
            flock.RemoveLife(position);
            return true;
        }

        public override void Update(GameTime gameTime)
        {
            KeyboardState keys = Keyboard.GetState();
            int direction = 0;
            if (keys.IsKeyDown(Keys.Left) || keys.IsKeyDown(Keys.A))
                direction--;
            if (keys.IsKeyDown(Keys.Right) || keys.IsKeyDown(Keys.D))
                direction++;
            velocity.X = direction * Speed;
            if (direction != 0)
            {
                facingRight = direction > 0;
                spriteEffects = facingRight ? SpriteEffects.None : SpriteEffects.FlipHorizontally;
            }
            if ((keys.IsKeyDown(Keys.Up) || keys.IsKeyDown(Keys.W) || keys.IsKeyDown(Keys.Space)) && isOnGround)
            {
                velocity.Y = -JumpSpeed;
                isOnGround = false;
            }

            base.Update(gameTime);
            checkCollision();

            isOnGround = Touches(2);
            if (isOnGround && velocity.Y > 0)
                velocity.Y = 0;
            else if (velocity.Y < 0 && Touches(-2))
                velocity.Y = 0;
            velocity.Y = Math.Min(velocity.Y, MaxFallSpeed);

            flock.Update(gameTime);

            if (level.door.IsOpen() && level.CollisionChecker.CheckCollisionWithDoor(this))
                level.door.Enter();
            if (boundingRectangle.Top > level.KillHeight)
                Kill();
        }

        /// <summary>
        /// Whether something solid lies within dy pixels below (or above, when negative).
        /// </summary>
        private bool Touches(int dy)
        {
            boundingRectangle.Offset(0, dy);
            bool hit = level.CollisionChecker.CheckCollision(this) != null;
            boundingRectangle.Offset(0, -dy);
            return hit;
        }

        public void Kill()
        {
            if (killed)
                return;
            killed = true;
            if (Killed != null)
                Killed(this);
        }

        public override void DrawObject()
        {
            base.DrawObject();
            foreach (MortisObject boid in flock.Boids)
                boid.DrawObject();
        }
    }
}
