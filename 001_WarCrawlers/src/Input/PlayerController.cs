/*
 * Turns one player's keyboard and gamepad input into crawler movement, a facing angle and module
 * triggers, once per Update. Rotation keys nudge the angle by 0.05 radians per call, a thumbstick
 * pushed past a 0.5 deadzone replaces it outright, and the result is wrapped to the range -pi to
 * pi. Movement combines the movement stick with forward and back thrust along the current angle.
 * After that, each module whose action index is pressed is triggered. Nothing happens once the
 * crawler is destroyed.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Bismuth.Framework;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Physics;
using WarCrawlers.Actors;

namespace WarCrawlers.Input
{
    public class PlayerController
    {
        public WarCrawler Crawler { get; set; }
        private float _rotation = 0;
        public float Rotation
        {
            get { return _rotation; }
            set { _rotation = value; }
        }
        public PlayerInput PlayerInput { get; set; }
        public float MovementSpeed 
        {
            get { return _movementSpeed; }
            set { _movementSpeed = value; }
        }
        private float _movementSpeed = 12;

        public void Update(GameTime gameTime)
        {
            if (this.Crawler.IsDestroyed)
            {
                return;
            }
            if (this.PlayerInput.Left.IsPressed)
            {
                _rotation -= 0.05f;

            }
            if (this.PlayerInput.Right.IsPressed)
            {
                _rotation += 0.05f;
            }

            GamePadState gps = GamePad.GetState(this.PlayerInput.PlayerIndex);
            Vector2 rotation = this.GetRotation(gps);
            // Deadzone on the squared length: a stick at (0.3, 0.3) gives 0.18, which is under
            // 0.25, so the keys keep control of the angle.
            if (rotation.LengthSquared() > 0.5f * 0.5f)
            {
                // Adding pi/2 here pairs with the pi/2 subtracted in the Up and Down thrust below,
                // so thrust points along the stick direction.
                _rotation = Polar2.CreateFromVector(rotation).Theta + (float)Math.PI / 2;
            }
            _rotation = MathHelper.WrapAngle(_rotation);

            Vector2 movement = this.GetMovement(gps);
            // Full stick deflection gives a velocity of up to 12; pressing Up in the same frame
            // adds a second velocity.
            this.Crawler.ApplyVelocity(movement * _movementSpeed);


            if (this.PlayerInput.Up.IsPressed)
            {
                this.Crawler.ApplyVelocity(new Polar2(_movementSpeed, _rotation - (float)Math.PI / 2).ToVector2());
            }
            if (this.PlayerInput.Down.IsPressed)
            {
                // A negative radius in Polar2 gives the opposite direction, so Down reverses along
                // the same heading.
                this.Crawler.ApplyVelocity(new Polar2(-_movementSpeed, _rotation - (float)Math.PI / 2).ToVector2());
            }

            foreach (Module module in this.Crawler.Modules)
            {
                if (this.PlayerInput.IsActionPressed(module.ActionIndex))
                {
                    module.Trigger();
                }

            }


        }

        private Vector2 GetRotation(GamePadState gps)
        {
            if (this.PlayerInput.RotationThumbStick == ThumbStick.Left)
            {
                // The thumbstick Y axis is negated here because XNA reports it positive upward,
                // while screen Y grows downward.
                return new Vector2(gps.ThumbSticks.Left.X, -gps.ThumbSticks.Left.Y);
            }
            return new Vector2(gps.ThumbSticks.Right.X, -gps.ThumbSticks.Right.Y);
        }

        private Vector2 GetMovement(GamePadState gps)
        {
            if (this.PlayerInput.MovementThumbStick == ThumbStick.Left)
            {
                return new Vector2(gps.ThumbSticks.Left.X, -gps.ThumbSticks.Left.Y);
            }
            return new Vector2(gps.ThumbSticks.Right.X, -gps.ThumbSticks.Right.Y);
        }
    }
}
