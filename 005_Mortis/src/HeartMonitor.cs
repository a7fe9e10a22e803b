/*
 * Draws a sprite that shows either a running set of frames or one still frame, both cut from the
 * same texture. The private isWorking flag is just the working animation's Playing state, so
 * TurnOn, the frame advance in Update and the choice in DrawObject all read or drive that one
 * state. Initialize must run before Update or DrawObject, because it loads the texture into both
 * animations and sets their frame ranges.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Mortis.src.GameStates;

namespace Mortis.src
{
    class HeartMonitor : MortisObject
    {
        /// <summary>
        /// Has no field of its own: reading asks the working animation, and setting false both
        /// stops and resets it, so a later TurnOn(true) plays on from whatever Reset restored.
        /// </summary>
        private bool isWorking
        {
            get { return workingAnimation.Playing; }
            set 
            {
                if (value)
                {
                    workingAnimation.Play();
                }
                else
                {
                    workingAnimation.Stop();
                    workingAnimation.Reset();
                }
            }
        }
        private Animation silentAnimation;
        private Animation workingAnimation;


        public HeartMonitor(MortisLevel level,
                            Vector2 position = default(Vector2),
                            string textureString = null,
                            IList<Behavior> behaviors = null)
            : base(level, position, textureString) 
        {
            this.workingAnimation = new Animation(5, false, false);
            this.silentAnimation = new Animation(1, true, false);
            this.isWorking = false;
            this.behaviors = behaviors ?? new List<Behavior>();
        }

        public override void Initialize()
        {
            // Both animations load the same texture with the same 7, 1 layout and differ only in
            // frame range: frames 0 to 5 for working, frame 6 alone for silent.
            this.Texture = this.level.Content.Load<Texture2D>(this.textureString);
            this.workingAnimation.Load(this.Texture, 7, 1);
            this.silentAnimation.Load(this.Texture, 7, 1);
            this.workingAnimation.StartFrame = 0;
            this.workingAnimation.EndFrame = 5;

            this.silentAnimation.StartFrame = 6;
            this.silentAnimation.EndFrame = 6;
            this.silentAnimation.Stop();

            // The dimensions stay unscaled, as UpdateSize keeps them; Scale is applied once below.
            this.boundingDimensions = new Vector2(this.workingAnimation.BoundingRectangle.Width,
                this.workingAnimation.BoundingRectangle.Height);
            // Example: a 120 by 200 frame at Scale 0.4 gives a 48 by 80 rectangle, with the int
            // cast dropping any fraction.
            boundingRectangle.Height = (int) (this.boundingDimensions.Y * Scale);
            boundingRectangle.Width = (int) (this.boundingDimensions.X * Scale);
        }

        public override void Update(GameTime gameTime)
        {
            // Each behavior checks this object before the frame advance; the base Update is not
            // called here.
            foreach (Behavior b in behaviors)
            {
                b.Check(this);
            }

            if (isWorking)
            {
                workingAnimation.UpdateFrame((float)gameTime.ElapsedGameTime.TotalSeconds);
            }
        }

        public void TurnOn(bool on)
        {
            this.isWorking = on;
        }

        public override void DrawObject()
        {
            // The same Playing flag that backs isWorking picks the animation; both branches draw
            // at the camera-mapped position with zero origin and Scale multiplied by the camera
            // zoom.
            if (this.workingAnimation.Playing)
            {
                this.level.spriteBatch.Draw(this.workingAnimation.AnimatedTexture, level.camera.WorldToCamera(Position),
                    this.workingAnimation.FrameRectangle, this.color, 0.0f,
                    Vector2.Zero, this.Scale * level.camera.Zoom, this.Effects, 0.0f);
            }
            else
            {
                this.level.spriteBatch.Draw(this.silentAnimation.AnimatedTexture, level.camera.WorldToCamera(Position),
                    this.silentAnimation.FrameRectangle, this.color, 0.0f,
                    Vector2.Zero, this.Scale * level.camera.Zoom, this.Effects, 0.0f);
            }
        }
    }
}
