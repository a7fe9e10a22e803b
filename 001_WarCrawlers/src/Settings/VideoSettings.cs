/*
 * Holds display options: fullscreen, resolution auto-detection, width and height.
 */
namespace WarCrawlers.Settings
{
	public class VideoSettings
	{
		public bool IsFullScreen { get; set; }
		public bool AutoDetectResolution { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
	}
}
