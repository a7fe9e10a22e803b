using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XNAUtils.screens.management;

namespace XNAUtils.screens
{
    /// <summary>
    /// Sits between two sets of screens: it tells the current screens to exit, waits until they
    /// are gone, then adds the screens to load. A slow load shows a loading bar meanwhile.
    /// </summary>
    public class LoadingScreen : GameScreen
    {
        private readonly bool loadingIsSlow;
        private bool otherScreensAreGone;
        private readonly GameScreen[] screensToLoad;

        private LoadingScreen(bool loadingIsSlow, GameScreen[] screensToLoad)
        {
            this.loadingIsSlow = loadingIsSlow;
            this.screensToLoad = screensToLoad;
            TransitionOnTime = TimeSpan.FromSeconds(0.5);
        }

        public static void Load(ScreenManager screenManager, bool loadingIsSlow,
                                PlayerIndex? controllingPlayer, params GameScreen[] screensToLoad)
        {
            foreach (GameScreen screen in screenManager.GetScreens())
                screen.ExitScreen();

            screenManager.AddScreen(new LoadingScreen(loadingIsSlow, screensToLoad), controllingPlayer);
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            if (otherScreensAreGone)
            {
                ScreenManager.RemoveScreen(this);
                foreach (GameScreen screen in screensToLoad)
                {
                    if (screen != null)
                        ScreenManager.AddScreen(screen, ControllingPlayer);
                }
                ScreenManager.Game.ResetElapsedTime();
            }
        }

        public override void Draw(GameTime gameTime)
        {
            // Once this is the only screen left and fully on, the previous screens are gone and
            // the next update can hand over.
            if (ScreenState == ScreenState.Active && ScreenManager.GetScreens().Length == 1)
                otherScreensAreGone = true;

            if (loadingIsSlow)
            {
                Viewport viewport = ScreenManager.GraphicsDevice.Viewport;
                SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
                Rectangle bar = new Rectangle(viewport.Width / 4, viewport.Height / 2 - 10,
                                              (int)(viewport.Width / 2 * (1 - TransitionPosition)), 20);
                spriteBatch.Begin();
                spriteBatch.Draw(ScreenManager.BlankTexture, viewport.Bounds, Color.Black);
                spriteBatch.Draw(ScreenManager.BlankTexture, bar, Color.White * TransitionAlpha);
                spriteBatch.End();
            }
        }
    }
}
