/*
 * Holds game settings for starting build credits and for crawler health and speed. Load and the
 * one-argument Save read and write Content\Game.xml through FileHelper.CleanPath. CreateDefault
 * builds the defaults in code. The parameterless Save writes those defaults to a fixed absolute
 * path, not to the content file.
 */
namespace WarCrawlers.Settings
{
    #region Using Directives

    using Bismuth.Framework.Xml;

    #endregion

    public class GameConfiguration
    {
        public BuildMenuSettings BuildMenu { get; set; }

        public CrawlerSettings Crawler { get; set; }
        
        public static GameConfiguration Load()
        {
            XmlSerializer<GameConfiguration> serializer = new XmlSerializer<GameConfiguration>();
            return serializer.Load(FileHelper.CleanPath(@"Content\Game.xml"));
        }

        public static void Save(GameConfiguration game)
        {
            XmlSerializer<GameConfiguration> serializer = new XmlSerializer<GameConfiguration>();
            serializer.Save(FileHelper.CleanPath(@"Content\Game.xml"), game);
        }

        public static void Save()
        {
            XmlSerializer<GameConfiguration> serializer = new XmlSerializer<GameConfiguration>();
            serializer.Save(@"C:\Test\Game.xml", CreateDefault());
        }

        public static GameConfiguration CreateDefault()
        {
            // The defaults are 400 build-menu credits, 50 health points and a movement speed of
            // 12.
            return new GameConfiguration()
                   {
                       BuildMenu = new BuildMenuSettings()
                                   {
                                       Credits = 400,
                                   },
                       Crawler = new CrawlerSettings()
                                 {
                                     HealthPoints = 50,
                                     MovementSpeed = 12.0f,
                                 },
                   };
        }
    }

    public class BuildMenuSettings
    {
        public int Credits { get; set; }
    }

    public class CrawlerSettings
    {
        public float HealthPoints { get; set; }

        public float MovementSpeed { get; set; }
    }
}
