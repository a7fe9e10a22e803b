/*
 * A general settings menu of twelve fixed rows: four section headers and eight items for game
 * values, video, audio and links to the input screens. Load fills the items from the build menu
 * credits, the crawler stats and the configuration, and builds the list of resolution choices.
 * Save writes the values back. A 0x0 entry in the resolution list selects auto-detect, and both
 * methods use it to convert the AutoDetectResolution flag.
 */
using System.Linq;
using Microsoft.Xna.Framework;

namespace WarCrawlers.Scenes.Settings.Menus
{
    public class GeneralMenu : ISettingsMenu
    {
        /// <summary>
        /// The array has a fixed length of 12, and Count reports that length. Each index holds the
        /// item the constructor assigns to it.
        /// </summary>
        private ISettingsMenuItem[] _menuItems = new ISettingsMenuItem[12];

        public IntMenuItem Credits { get; private set; }
        public IntMenuItem CrawlerHealthPoints { get; private set; }
        public IntMenuItem CrawlerSpeed { get; private set; }
        public ResolutionMenuItem Resolution { get; private set; }
        public BoolMenuItem FullScreen { get; private set; }
        public BoolMenuItem PlayMusic { get; private set; }
        public ActionMenuItem KeyboardSettings { get; private set; }
        public ActionMenuItem ControllerSettings { get; private set; }

        public ISettingsMenuItem this[int index]
        {
            get { return _menuItems[index]; }
        }

        public int Count
        {
            get { return _menuItems.Length; }
        }

        public Vector2 Position { get; private set; }

        public GeneralMenu(Vector2 position)
        {
            Position = position;

            _menuItems[0] = new HeaderMenuItem("Game");
            _menuItems[1] = Credits = new IntMenuItem("Credits", 0, 2000, 50);
            _menuItems[2] = CrawlerHealthPoints = new IntMenuItem("Crawler Health Points", 10, 200, 10);
            _menuItems[3] = CrawlerSpeed = new IntMenuItem("Crawler Speed", 10, 30, 1);

            _menuItems[4] = new HeaderMenuItem("Video");
            _menuItems[5] = Resolution = new ResolutionMenuItem();
            _menuItems[6] = FullScreen = new BoolMenuItem("Full Screen");

            _menuItems[7] = new HeaderMenuItem("Audio");
            _menuItems[8] = PlayMusic = new BoolMenuItem("Play Music");

            _menuItems[9] = new HeaderMenuItem("Input");
            _menuItems[10] = KeyboardSettings = new ActionMenuItem("Keyboard Settings");
            _menuItems[11] = ControllerSettings = new ActionMenuItem("Controller Settings");
        }

        public void Load(MainGame game)
        {
            Credits.Value = game.Game.BuildMenu.Credits;
            // The casts to int drop any fractional part, so 12.7 is shown as 12.
            CrawlerHealthPoints.Value = (int)game.Game.Crawler.HealthPoints;
            CrawlerSpeed.Value = (int) game.Game.Crawler.MovementSpeed; 

            // The list starts with the adapter's supported display modes, keeping only their width
            // and height.
            var tempList = game.GraphicsDevice.Adapter.SupportedDisplayModes.Select(d => new Resolution(d.Width, d.Height)).ToList();

            var width = game.Configuration.Video.Width;
            var height = game.Configuration.Video.Height;

            var realConfigurationResolution = new Resolution(width, height);

            // The configured size, the 0x0 auto-detect entry and four common sizes are added, so
            // they can be chosen even when the adapter does not list them.
            tempList.Add(realConfigurationResolution);
            tempList.Add(new Resolution(0, 0));
            tempList.Add(new Resolution(800, 600));
            tempList.Add(new Resolution(1024, 768));
            tempList.Add(new Resolution(1280, 720));
            tempList.Add(new Resolution(1600, 900));

            // Distinct relies on Resolution's equality to remove duplicates. Sorting by width and
            // then height puts 0x0 ahead of every positive size.
            var listResolutions = tempList.Distinct().OrderBy(r => r.Width).ThenBy(r => r.Height).ToList();

            Resolution.Resolutions = listResolutions.ToArray();

            // In auto-detect mode, the search below looks for the 0x0 entry instead of the stored
            // size.
            if (game.Configuration.Video.AutoDetectResolution)
            {
                width = height = 0;
            }

            // Both sizes the search can look for were added to the list above, so a matching entry
            // is found.
            for (var i = 0; i < Resolution.Resolutions.Length; i++)
            {
                if (Resolution.Resolutions[i].Width == width &&
                    Resolution.Resolutions[i].Height == height)
                {
                    Resolution.SelectedIndex = i;
                    break;
                }
            }

            FullScreen.Value = game.Configuration.Video.IsFullScreen;
            PlayMusic.Value = game.Configuration.Audio.IsMusicEnabled;
        }

        public void Save(MainGame game)
        {
            game.Game.BuildMenu.Credits = Credits.Value;
            game.Game.Crawler.HealthPoints = CrawlerHealthPoints.Value;
            game.Game.Crawler.MovementSpeed = CrawlerSpeed.Value;

            game.Configuration.Video.IsFullScreen = FullScreen.Value;
            game.Configuration.Audio.IsMusicEnabled = PlayMusic.Value;


            // Choosing 0x0 turns auto-detect on and leaves the stored width and height unchanged.
            // Any other entry turns it off and stores its size; for example, 1280x720 sets the
            // flag to false, Width to 1280 and Height to 720.
            var res = Resolution.Resolutions[Resolution.SelectedIndex];
            if (res.Width == 0 && res.Height == 0)
            {
                game.Configuration.Video.AutoDetectResolution = true;
            }
            else
            {
                game.Configuration.Video.AutoDetectResolution = false;
                game.Configuration.Video.Width = res.Width;
                game.Configuration.Video.Height = res.Height;
            }
        }
    }
}
