/*
 * Holds the audio preference of whether music plays.
 */
namespace WarCrawlers.Settings
{
	public class AudioSettings
	{
		public bool IsMusicEnabled { get; set; }
	}
}
