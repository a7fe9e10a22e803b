/*
 * Switches between two scenes by drawing a full-screen overlay whose opacity rises and then falls
 * over a countdown. Begin starts the counter at SceneChangeTime. Update lowers it by one on each
 * call, whatever time has passed. Draw shows the current scene during the first half, a black
 * clear at the exact midpoint, and the next scene during the second half.
 */
using Bismuth.Framework.Scenes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WarCrawlers.SceneTransitions
{
    public class FadeSceneTransition : ISceneTransition
    {
        public float SceneChangeCounter;
        public float SceneChangeTime = 50.0f;

        /// <summary>
        /// One 1x1 white texture is shared by all instances. It is recreated when it is missing,
        /// disposed, or belongs to a different graphics device.
        /// </summary>
        private static Texture2D _sharedPixelTexture;
        private Texture2D _pixelTexture;
        private Scene _currentScene;
        private Scene _nextScene;

        public MainGame Game { get; private set; }
        public Color Color { get; set; }
        public bool IsFinished { get; private set; }

        public FadeSceneTransition(MainGame game)
        {
            Game = game;
            if (_sharedPixelTexture == null || _sharedPixelTexture.IsDisposed || _sharedPixelTexture.GraphicsDevice != Game.GraphicsDevice)
            {
                _sharedPixelTexture = new Texture2D(Game.GraphicsDevice, 1, 1);
                _sharedPixelTexture.SetData(new [] { Color.White });
            }
            _pixelTexture = _sharedPixelTexture;
            Color = Color.Black;
        }

        public FadeSceneTransition(MainGame game, Color color)
            : this(game)
        {
            Color = color;
        }

        public FadeSceneTransition(MainGame game, Color color, float sceneChangeTime)
            : this(game)
        {
            Color = color;
            SceneChangeTime = sceneChangeTime;
        }

        public void Begin(Scene currentScene, Scene nextScene)
        {
            SceneChangeCounter = SceneChangeTime;
            IsFinished = false;

            _currentScene = currentScene;
            _nextScene = nextScene;
        }

        public void Update(GameTime gameTime)
        {
            // The counter counts calls, not seconds. With the default 50, it reaches 0 after 50
            // updates and -1 on the 51st, which sets IsFinished.
            SceneChangeCounter--;
            if (SceneChangeCounter < 0.0f)
            {
                IsFinished = true;
            }
        }

        public void Draw(GameTime gameTime)
        {
            // With a time of 50: counter values above 25 draw the current scene (or black when
            // there is none), exactly 25 clears to black, and values below 25 draw the next scene.
            var halfSceneChangeTime = SceneChangeTime / 2.0f;
            if (SceneChangeCounter > halfSceneChangeTime)
            {
                if (_currentScene != null)
                {
                    _currentScene.Draw(gameTime);
                }
                else
                {
                    Game.GraphicsDevice.Clear(Color.Black);
                }
            }
            else if (SceneChangeCounter < halfSceneChangeTime)
            {
                _nextScene.Draw(gameTime);
            }
            else
            {
                Game.GraphicsDevice.Clear(Color.Black);
            }

            Game.SpriteBatch.Begin(SpriteSortMode.FrontToBack, null, null, null, null, null, Game.ResolutionManager.TransformMatrix);
            // The overlay alpha is sin(pi * counter / time). It is 0 at the start and the end, and
            // 1 at the midpoint (for 25 of 50, sin(pi/2) = 1), so the scenes swap under a fully
            // opaque overlay.
            Game.SpriteBatch.Draw(_pixelTexture, new Rectangle(0, 0, 1920, 1080), null, Color * (float)System.Math.Sin((MathHelper.Pi * SceneChangeCounter) / SceneChangeTime), 0.0f, Vector2.Zero, SpriteEffects.None, 1.0f);
            Game.SpriteBatch.End();
        }
    }
}
