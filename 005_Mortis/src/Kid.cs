/*
 * A character whose satisfied state is the registered cat's satisfied state combined with its own
 * life. When it becomes satisfied it heads for the door with its full run cycle, when it stops
 * being satisfied it heads back to its start position, and it is destroyed on touching the door.
 * Initialize needs a Cat registered under "cat", and life changes show as a colour tint rather
 * than swapped animations.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Mortis.src.GameStates;

namespace Mortis.src
{
    class Kid : InteractiveMortisObject
    {
        private Cat cat;
        private bool catSatisfied;
        /// <summary>
        /// Every assignment recomputes IsSatisfied, which raises its event even when the result is
        /// unchanged.
        /// </summary>
        public bool CatSatisfied
        {
            get { return catSatisfied; }
            set 
            {
                catSatisfied = value;
                UpdateSatisfied();
            }
        }
        
        private Path path;
        private Animation kidRun;

        public Kid(MortisLevel level, Vector2 position = default(Vector2)) 
            : base(level, position, "Assets/level_kid_cat/kid_running_frames/kid_running_ss", new Vector2(1904*0.2f, 411.2f), null, 1, SpriteEffects.None, true)
        {
            // Replaces the scale of 1 passed to the base constructor.
            this.Scale = 0.4f;
            this.path = new Path(position);
        }

        public override void Initialize()
        {
            base.Initialize();
            // Built from the same texture and held on frame 2 until the kid becomes satisfied.
            this.kidRun = new Animation(10, this.texture, 4,2);
            this.kidRun.StartFrame = 2;
            this.kidRun.EndFrame = 2;
            kidRun.Play();

            cat = level.ObjectRegister["cat"] as Cat;
            // Mirrors the cat's satisfaction changes into CatSatisfied.
            cat.SatisfiedChanged += (o, satisfied) => { CatSatisfied = satisfied; };

            SatisfiedChanged += (o, satisfied) =>
            {
                Console.WriteLine("YE");
                if (satisfied)
                {
                    // Satisfied: target the object registered as "door" and widen the run to
                    // frames 0 to 7.
                    moveToTarget = new MoveToTargetObject(level.ObjectRegister["door"]);
                    kidRun.Play();
                    kidRun.StartFrame = 0;
                    kidRun.EndFrame = 7;
                }
                else
                {
                    moveToTarget = new MoveToTargetVector(startPos);
                }

            };
        }

        private void UpdateSatisfied()
        {
            IsSatisfied = CatSatisfied && IsAlive;
        }

        /// <summary>
        /// Overrides the base hooks without calling them, so life changes only tint the sprite and
        /// recompute satisfaction.
        /// </summary>
        public override void OnGainLife()
        {
            this.color = Color.White;
            UpdateSatisfied();
        }

        public override void OnLoseLife()
        {
            this.color = Color.Red;
            UpdateSatisfied();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            if (IsAlive)
            {
                kidRun.UpdateFrame((float)gameTime.ElapsedGameTime.TotalSeconds);
            }
            

            // Written every frame, so the base DrawObject sizes the transition overlay from the
            // run frame with its 1.5 margin.
            renderOffset = kidRun.FrameRectangle;

            // kid does not collide when he's not living anymore
            if (!IsAlive)
            {
                // Zeroed after the base update, so a dead kid has no collision size for the rest
                // of the frame.
                boundingRectangle.Width = 0;
                boundingRectangle.Height = 0;
            }

            // special case for kid, he's destroyed when he collides with door
            if (level.CollisionChecker.CheckCollisionWithDoor(this))
            {
                // Unlike the base check, this applies whether or not the door is open or the kid
                // is alive.
                Destroy();
            }
        }
    }
}
