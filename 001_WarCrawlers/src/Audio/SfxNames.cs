/*
 * Sound cue names kept as constants, so callers such as CannonBall and ACannon pass them to the
 * sound manager's GetCue instead of literal strings. Each value must match a cue name in the audio
 * content; changing a value changes which cue is looked up.
 */
namespace WarCrawlers.Audio
{
    public class SfxNames
    {
        public const string Laser = "Laser";
        public const string BigShot = "BigShot";
        public const string Shot = "Shot";
        public const string Die = "Die";
        public const string Crawlers = "Crawlers";
        public const string Hit = "Hit";
        /// <summary>
        /// This value differs from its member name. Code refers to SfxNames.Boom, so only the
        /// string needs to match the cue.
        /// </summary>
        public const string Boom = "intro_boom";
        public const string Explosion = "Explosion";
        public const string MetalHit = "MetalHit";
        public const string FusionBlast = "FusionBlast";
        public const string DoorOpen = "DoorOpen";
        public const string DoorClose = "DoorClose";
        public const string Steam = "Steam";
        public const string Lift = "Lift";
        public const string Unlock = "Unlock";
        public const string Button = "Button";
        public const string Drill = "Drill";
        public const string RocketShoot = "RocketShoot";
        public const string RocketOn = "RocketOn";
        public const string CrawlerExplosion = "CrawlerExplosion";
        public const string Debris = "Debris";
        public const string DebrisEnd = "DebrisEnd";
        public const string Minigun = "Minigun";
        public const string MenuUpDown = "MenuUpDown";
        public const string MenuSelect = "MenuSelect";
        public const string Confetti = "Confetti";
        public const string MetalSpitter = "MetalSpitter";
        public const string ACannonShoot = "ACannonShoot";
        public const string SlotsOpen = "SlotsOpen";
        public const string SlotsClose = "SlotsClose";
        public const string Trash = "Trash";
    }
}
