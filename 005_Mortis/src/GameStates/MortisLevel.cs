using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using XNAUtils.screens.management;

namespace Mortis.src.GameStates
{
    /// <summary>
    /// One level as a screen. LoadLevel reads the level file, Initialize loads the content and
    /// starts the music; then each frame updates the mouse, door, heart monitor, objects, player
    /// and camera, and draws them over the background. Objects are registered by key for the
    /// behaviors ("mouse", "player", "door" and each object's key); removal waits for the end of
    /// the frame.
    /// </summary>
    public class MortisLevel : GameScreen
    {
        // The music playing across levels: a reload keeps the one its previous level started.
        private static SoundEffectInstance music;
        private static string musicName;

        public ContentManager Content { get; private set; }
        public SpriteBatch spriteBatch;
        public Camera camera;
        public Player player;
        public Door door;
        public SoundEffectInstance soundEffect;
        public MortisEffect effect;
        public CollisionChecker CollisionChecker { get; private set; }
        public IDictionary<string, MortisObject> ObjectRegister { get; private set; }
        public IList<MortisObject> Platforms { get; private set; }
        public IList<MortisObject> Objects { get; private set; }
        internal HeartMonitor HeartMonitor { get; private set; }

        /// <summary>
        /// The player is killed once it falls below this height.
        /// </summary>
        public float KillHeight { get; private set; }

        private MortisMouse mouse;
        private string backgroundName;
        private string levelMusic;
        private Texture2D background;
        private readonly List<MortisObject> removed = new List<MortisObject>();

        public MortisLevel(ScreenManager screenManager)
        {
            ScreenManager = screenManager;
            if (screenManager != null)
                Content = new RawContentManager(screenManager.Game.Services, screenManager.Game.Content.RootDirectory);
            CollisionChecker = new CollisionChecker(this);
            ObjectRegister = new Dictionary<string, MortisObject>();
            Platforms = new List<MortisObject>();
            Objects = new List<MortisObject>();
            mouse = new MortisMouse(this);
        }

        public void LoadLevel(string levelFile)
        {
            LevelLoader loader = new LevelLoader(this, levelFile);
            backgroundName = loader.GetBackgroundTexture();
            levelMusic = loader.GetMusic();
            player = loader.GetPlayer();
            camera = loader.GetCamera();
            Platforms = loader.GetPlatforms();
            door = loader.GetDoor();
            HeartMonitor = loader.GetHeartMonitor();
            effect = loader.GetEffect();

            ObjectRegister["mouse"] = mouse;
            ObjectRegister["player"] = player;
            ObjectRegister["door"] = door;
            foreach (KeyValuePair<string, MortisObject> entry in loader.GetInteractiveMortisObjects())
            {
                ObjectRegister.Add(entry.Key, entry.Value);
                Objects.Add(entry.Value);
            }
        }

        public void Initialize()
        {
            spriteBatch = new SpriteBatch(ScreenManager.GraphicsDevice);
            if (backgroundName != "")
                background = Content.Load<Texture2D>(backgroundName);
            foreach (MortisObject platform in Platforms)
                platform.Initialize();
            door.Initialize();
            if (HeartMonitor != null)
                HeartMonitor.Initialize();
            foreach (MortisObject obj in Objects)
                obj.Initialize();
            player.Initialize();
            mouse.Initialize();
            KillHeight = Platforms.Count == 0 ? 2000 : Platforms.Max(p => p.BoundingRectangle.Bottom) + 500;

            if (music == null || music.IsDisposed || musicName != levelMusic)
            {
                if (music != null)
                    music.Dispose();
                music = ((RawContentManager)Content).LoadSoundEffect(levelMusic).CreateInstance();
                music.IsLooped = true;
                music.Play();
                musicName = levelMusic;
            }
            soundEffect = music;
        }

        public override void UnloadContent()
        {
            Content.Unload();
        }

        public void Remove(MortisObject obj)
        {
            removed.Add(obj);
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
            if (!IsActive)
                return;

            mouse.Update(gameTime);
            door.Update(gameTime);
            if (HeartMonitor != null)
                HeartMonitor.Update(gameTime);
            foreach (MortisObject obj in Objects.ToList())
                obj.Update(gameTime);
            player.Update(gameTime);
            camera.Update(ScreenManager.GraphicsDevice.Viewport.Width);

            // Removed objects leave the frame's lists but stay registered, so behaviors that name
            // them still find them.
            foreach (MortisObject obj in removed)
                Objects.Remove(obj);
            removed.Clear();
        }

        public override void Draw(GameTime gameTime)
        {
            spriteBatch.Begin();
            if (background != null)
                spriteBatch.Draw(background, ScreenManager.GraphicsDevice.Viewport.Bounds, Color.White);
            foreach (MortisObject platform in Platforms)
                platform.DrawObject();
            door.DrawObject();
            if (HeartMonitor != null)
                HeartMonitor.DrawObject();
            foreach (MortisObject obj in Objects)
                obj.DrawObject();
            player.DrawObject();
            spriteBatch.End();
        }
    }
}
