/*
 * Preset for a war crawler, holding its list of weapon presets.
 */
namespace WarCrawlers.Settings
{
    using System.Collections.Generic;

    public class WarCrawlerPreset
    {
        public List<WeaponPreset> Weapons { get; set; }
    }
}
