using Microsoft.Xna.Framework;

using XNAUtils.screens.management;

namespace Mortis.src
{
    /// <summary>
    /// The game: a 1280 by 720 window whose screen manager shows the levels, starting with the
    /// first. Content is read from Resources/Content beside the program.
    /// </summary>
    public class MortisGame : Game
    {
        private GraphicsDeviceManager graphics;
        private ScreenManager screenManager;
        internal LevelManager LevelManager { get; private set; }

        public MortisGame()
        {
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = 1280;
            graphics.PreferredBackBufferHeight = 720;
            Content.RootDirectory = "Resources/Content";
            IsMouseVisible = true;

            screenManager = new ScreenManager(this);
            Components.Add(screenManager);
        }

        protected override void Initialize()
        {
            base.Initialize();
            LevelManager = new LevelManager(screenManager);
            LevelManager.LoadLevel();
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);
            base.Draw(gameTime);
        }
    }
}
