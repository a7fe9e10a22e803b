/*
 * Names of music cues; the war zone scene plays BattleDrop.
 */
namespace WarCrawlers.Audio
{
    public class MusicNames
    {
        public const string TitleSong = "Crawlers";
		public const string BattleDrop = "BattleDrop"; 
    }
}
