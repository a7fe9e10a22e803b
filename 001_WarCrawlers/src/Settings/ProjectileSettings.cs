/*
 * Damage and punch values for a projectile, both held as strings.
 */
namespace WarCrawlers.Settings
{
    public class ProjectileSettings
    {
        public string Damage { get; set; }
        public string Punch { get; set; }
    }
}
