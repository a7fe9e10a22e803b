namespace WarCrawlers.Settings
{
	using Bismuth.Framework.Xml;

	/// <summary>
	/// The player's own options (video and audio), kept in Content\Configuration.xml beside Game.xml.
	/// </summary>
	public class Configuration
	{
		public VideoSettings Video { get; set; }
		public AudioSettings Audio { get; set; }

		public static Configuration Load()
		{
			return new XmlSerializer<Configuration>().Load(FileHelper.CleanPath(@"Content\Configuration.xml"));
		}

		public static void Save(Configuration configuration)
		{
			new XmlSerializer<Configuration>().Save(FileHelper.CleanPath(@"Content\Configuration.xml"), configuration);
		}

		public static Configuration CreateDefault()
		{
			return new Configuration
			{
				Video = new VideoSettings { IsFullScreen = false, AutoDetectResolution = false, Width = 1280, Height = 720 },
				Audio = new AudioSettings { IsMusicEnabled = true },
			};
		}
	}
}
