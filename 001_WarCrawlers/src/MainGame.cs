/*
 * Top-level game object. Initialize loads the configuration files and sets the display and virtual
 * resolutions; the base call then leads to LoadContent, which loads fonts, audio and every scene
 * and starts either the title scene or a test run. The sound manager and cue set are static, so
 * other code reaches them through the class, and they are null until LoadContent has run.
 * ResetScenes rebuilds only the build and war zone scenes.
 */
using System;
using System.Reflection;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;

using Bismuth.Framework;
using Bismuth.Framework.Scenes;
using Bismuth.Framework.Particles;
using Bismuth.Framework.Audio;
using Bismuth.Framework.Input;

using WarCrawlers.Input;
using WarCrawlers.Actors;
using WarCrawlers.Scenes;
using WarCrawlers.Scenes.Settings;
using WarCrawlers.Settings;
using WarCrawlers.Audio;
using WarCrawlers.Test;

namespace WarCrawlers
{
    public class MainGame : BismuthGame
    {
        public static ISoundManager SoundManager { get; private set; }
        public static SfxCues Cues { get; private set; }

        public BuildZoneScene BuildZoneScene { get; private set; }
        public WarZoneScene WarZoneScene { get; private set; }
        public TitleScene TitleScene { get; private set; }
        public GeneralSettingsScene GeneralSettingsScene { get; private set; }
        public KeyboardSettingsScene KeyboardSettingsScene { get; private set; }
        public ControllerSettingsScene ControllerSettingsScene { get; private set; }
        public CreditsScene CreditsScene { get; private set; }

        public SpriteFont Font { get; private set; }
        public SpriteFont MenuItemFont { get; private set; }
        public SpriteFont SystemFont { get; private set; }
        
        public Pool<Particle> Pool { get; private set; }

        public Configuration Configuration { get; set; }
        public GameConfiguration Game { get; set; }
        public WeaponsConfiguration Weapons { get; private set; }

        public bool IsTest { get; set; }
        public string Version { get; private set; }

        public MainGame()
        {
            // The version label is built from the executing assembly's version number.
            Version = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private void SwitchFullScreen()
        {
            Graphics.IsFullScreen = !Graphics.IsFullScreen;
            // The mouse cursor is shown only in windowed mode, the same rule Initialize applies at
            // start-up.
            IsMouseVisible = !Graphics.IsFullScreen;
            Graphics.ApplyChanges();
        }

        protected override void Initialize()
        {
            Configuration = Configuration.Load();
            Game = GameConfiguration.Load();
            Weapons = WeaponsConfiguration.Load();

            VideoSettings videoSettings = Configuration.Video;
            IsMouseVisible = !videoSettings.IsFullScreen;
            // Auto-detect overwrites the configured width and height with the adapter's current
            // display mode before the display resolution is set.
            if (videoSettings.AutoDetectResolution)
            {
                DisplayMode dm = GraphicsDevice.Adapter.CurrentDisplayMode;
                videoSettings.Width = dm.Width;
                videoSettings.Height = dm.Height;
            }

            ResolutionManager.SetDisplayResolution(videoSettings.Width, videoSettings.Height, videoSettings.IsFullScreen);
            // The virtual resolution stays 1280 by 720 whatever display size was chosen above.
            const int VIRTUAL_WIDTH = 1280;
            const int VIRTUAL_HEIGHT = 720;
            ResolutionManager.SetVirtualResolution(VIRTUAL_WIDTH, VIRTUAL_HEIGHT);
            ResolutionManager.ApplyChanges();

            // The base Initialize goes on to call LoadContent, so the configuration and resolution
            // above are in place before any content or scene loads.
            base.Initialize();
        }

        protected override void LoadContent()
        {
            base.LoadContent();

            PlayerInputConfiguration.Load();
            // The texture helper needs the graphics device before any texture swapping, such as
            // the builder overlay's glow swap.
            TextureHelper.Initialize(GraphicsDevice);
            
            Pool = new Pool<Particle>();

            Font = Content.Load<SpriteFont>("Fonts/Font");
            MenuItemFont = Content.Load<SpriteFont>("Fonts/MenuItemFont");
            SystemFont = Content.Load<SpriteFont>("Fonts/SystemFont");

            // The cues are the game's wave sounds (no XACT project ships); the manager is made from them.
            XactSoundManager.WaveSounds = WaveContent.Load(ContentManager);
            SoundManager = new XactSoundManager(@"Content//Audio//WarCrawlers.xgs", @"Content//Audio//WarCrawlers.xwb", @"Content//Audio//WarCrawlers.xsb");
            // The cue set is built on the sound manager, so it must come after the manager's
            // creation.
            Cues = new SfxCues(SoundManager);

            // Each scene is registered under the string key that ChangeScene and RemoveScene use,
            // and its property is assigned in the same expression.
            SceneManager.AddScene("TitleScene", TitleScene = new TitleScene(this));
            SceneManager.AddScene("CreditsScene", CreditsScene = new CreditsScene(this));
            SceneManager.AddScene("BuildZone", BuildZoneScene = new BuildZoneScene(this));
            SceneManager.AddScene("WarZone", WarZoneScene = new WarZoneScene(this));
            SceneManager.AddScene("GeneralSettingsScene", GeneralSettingsScene = new GeneralSettingsScene(this));
            SceneManager.AddScene("KeyboardSettingsScene", KeyboardSettingsScene = new KeyboardSettingsScene(this));
            SceneManager.AddScene("ControllerSettingsScene", ControllerSettingsScene = new ControllerSettingsScene(this));

            TitleScene.LoadContent();
            CreditsScene.LoadContent();
            WarZoneScene.LoadContent();
            BuildZoneScene.LoadContent();
            GeneralSettingsScene.LoadContent();
            KeyboardSettingsScene.LoadContent();
            ControllerSettingsScene.LoadContent();
            
            // In test mode the title scene and its music are skipped, and the last preset goes
            // straight into a running war zone.
            if (IsTest)
            {
                Test();
            }
            else
            {
                TitleScene.PlayMusic();
                SceneManager.ChangeScene("TitleScene");
            }
        }

        /// <summary>
        /// Discards the build and war zone scenes and registers fresh ones under the same keys;
        /// their particles are cleared first, and the other scenes keep their state.
        /// </summary>
        public void  ResetScenes()
        {
            WarZoneScene.ParticleSystems.ClearParticles();
            BuildZoneScene.ParticleSystems.ClearParticles();

            SceneManager.RemoveScene("BuildZone");
            SceneManager.RemoveScene("WarZone");

            SceneManager.AddScene("BuildZone", BuildZoneScene = new BuildZoneScene(this));
            SceneManager.AddScene("WarZone", WarZoneScene = new WarZoneScene(this));

            BuildZoneScene.LoadContent();
            WarZoneScene.LoadContent();
        }

        protected override void UnloadContent()
        {
        }

        protected override void Update(GameTime gameTime)
        {
            #region Temp Code (until proper menu is in place)

            KeyboardState keyboardState = Keyboard.GetState();
            // Holding Left Alt while Enter is pressed toggles full screen.
            if (keyboardState.IsKeyDown(Keys.LeftAlt) && keyboardState.IsKeyPressedOnce(Keys.Enter))
            {
                SwitchFullScreen();
            }

            #endregion

            // Each frame the cue set is updated before the scenes and the sound manager after
            // them.
            Cues.Update(gameTime);
            base.Update(gameTime);

            SoundManager.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
        }

        private void Test()
        {
            TestBuilder testBuilder = new TestBuilder(this);
            testBuilder.LoadLastPreset();
            WarZoneScene.Start();
            SceneManager.ChangeScene("WarZone");
        }
    }
}
