using System;
using Microsoft.Xna.Framework;

namespace XNAUtils.screens.management
{
    /// <summary>
    /// A layer of the game (a level, a loading screen) with its own update and draw logic, and a
    /// transition on when it is added and off when it exits.
    /// </summary>
    public abstract class GameScreen
    {
        public bool IsPopup { get; protected set; }
        public TimeSpan TransitionOnTime { get; protected set; }
        public TimeSpan TransitionOffTime { get; protected set; }

        /// <summary>
        /// 0 is fully on, 1 is fully off.
        /// </summary>
        public float TransitionPosition { get; protected set; }
        public float TransitionAlpha { get { return 1f - TransitionPosition; } }
        public ScreenState ScreenState { get; protected set; }
        public bool IsExiting { get; protected internal set; }
        public ScreenManager ScreenManager { get; internal protected set; }
        public PlayerIndex? ControllingPlayer { get; internal set; }

        private bool otherScreenHasFocus;

        public bool IsActive
        {
            get
            {
                return !otherScreenHasFocus &&
                       (ScreenState == ScreenState.TransitionOn || ScreenState == ScreenState.Active);
            }
        }

        protected GameScreen()
        {
            TransitionPosition = 1;
        }

        public virtual void LoadContent() { }

        public virtual void UnloadContent() { }

        public virtual void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            this.otherScreenHasFocus = otherScreenHasFocus;

            if (IsExiting)
            {
                ScreenState = ScreenState.TransitionOff;
                if (!UpdateTransition(gameTime, TransitionOffTime, 1))
                    ScreenManager.RemoveScreen(this);
            }
            else if (coveredByOtherScreen)
            {
                ScreenState = UpdateTransition(gameTime, TransitionOffTime, 1) ? ScreenState.TransitionOff : ScreenState.Hidden;
            }
            else
            {
                ScreenState = UpdateTransition(gameTime, TransitionOnTime, -1) ? ScreenState.TransitionOn : ScreenState.Active;
            }
        }

        /// <summary>
        /// Moves the transition position; returns false once it has reached its end.
        /// </summary>
        private bool UpdateTransition(GameTime gameTime, TimeSpan time, int direction)
        {
            float delta = time == TimeSpan.Zero ? 1 :
                (float)(gameTime.ElapsedGameTime.TotalMilliseconds / time.TotalMilliseconds);

            TransitionPosition += delta * direction;
            if ((direction < 0 && TransitionPosition <= 0) || (direction > 0 && TransitionPosition >= 1))
            {
                TransitionPosition = MathHelper.Clamp(TransitionPosition, 0, 1);
                return false;
            }
            return true;
        }

        public virtual void HandleInput(InputState input) { }

        public virtual void Draw(GameTime gameTime) { }

        /// <summary>
        /// Unlike RemoveScreen, which drops the screen at once, this lets it transition off first.
        /// </summary>
        public void ExitScreen()
        {
            if (TransitionOffTime == TimeSpan.Zero)
                ScreenManager.RemoveScreen(this);
            else
                IsExiting = true;
        }
    }
}
