/*
 * A builder menu toggle that switches between the left and right thumb stick and animates each
 * switch with one of two animations bound to this item. Initialize loads and binds both animations
 * before the base setup runs. Update advances both animations every frame. Click swaps the stick
 * and starts the matching animation, and Set applies one animation with a zero time step for the
 * current stick.
 */
using Bismuth.Framework.Animations;
using Bismuth.Framework.Composite;
using Microsoft.Xna.Framework;
using WarCrawlers.Input;
using WarCrawlers.Settings;

namespace WarCrawlers.Actors.Builder
{
    public class ThumbStickToggleMenuItem:BuilderMenuItem
    {
        public ThumbStick ThumbStick { get; set; }

        private Animation _goR;
        private Animation _goL;

        public override void Initialize()
        {
            _goR = Game.ContentManager.Load<Animation>("Animations/Builder/LRToggleButton#GoR");
            _goL = Game.ContentManager.Load<Animation>("Animations/Builder/LRToggleButton#GoL");

            _goR.Bind(this);
            _goL.Bind(this);

            base.Initialize();
        }

        public void Set()
        {
            // Left applies the go-right animation and any other value applies the go-left one,
            // both with a zero time step, so neither animation advances.
            if (ThumbStick == ThumbStick.Left)
            {
                _goR.Update(0);
            }
            else
            {
                _goL.Update(0);
            }
        }

        public override void Update(GameTime gameTime)
        {
            _goL.Update(gameTime);
            _goR.Update(gameTime);

            base.Update(gameTime);
        }

        public override void Click()
        {
            // Clicks are ignored while either animation is playing, so a new switch cannot start
            // halfway through the previous one, and no sound is played.
            if (_goL.State != AnimationState.Playing &&
                _goR.State != AnimationState.Playing)
            {
                MainGame.SoundManager.GetCue("Button").Play();

                // Right becomes Left with the go-left animation, and anything else becomes Right
                // with the go-right animation. Each animation is reset before it is played.
                if (ThumbStick == ThumbStick.Right)
                {
                    ThumbStick = ThumbStick.Left;
                    _goL.Reset();
                    _goL.Play();
                }
                else
                {
                    ThumbStick = ThumbStick.Right;
                    _goR.Reset();
                    _goR.Play();
                }
            }
        }
    }
}
