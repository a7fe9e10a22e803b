/*
 * Minigun tuning values on top of the ammo settings. Minigun.Setup copies SpinUpDownTime into its
 * spin cap, so that value is the milliseconds of held trigger before firing starts. AnimationSpeed
 * is the spin animation's rate at full spin, and SoundPitch is the sound pitch at full spin.
 */
using System.Xml.Serialization;
using Genetics.Numeric;
using Bismuth.Framework.Utility;
using System.ComponentModel;

namespace WarCrawlers.Settings
{
    public class MinigunWeaponSettings : AmmoWeaponSettings
    {
        [Category("Minigun")]
        [Description("How long the weapon is to warm up before actually shooting")]
        public int SpinUpDownTime
        {
            get;
            set;
        }

        [Description("How fast the animation plays")]
        [Category("Minigun")]
        public int AnimationSpeed
        {
            get;
            set;
        }

        [Description("Adjust the pitch of the sound for the weapon warming up")]
        [Category("Minigun")]
        public int SoundPitch
        {
            get;
            set;
        }
    }
}
