/*
 * Defines tuning values for weapons. The System.ComponentModel Category and Description attributes
 * carry the grouping and help text that PropertyGrid-style editors display. The two subclasses
 * layer ammo and fragment parameters on top of the shared projectile settings.
 */
using Microsoft.Xna.Framework;
using System.ComponentModel;

namespace WarCrawlers.Settings
{
    public class WeaponSettings : ModuleSettings
    {
        [Category("Projectile"), Description("How much damage the projectile inflicts on impact")]
        public float Damage { get; set; }

        [Category("Projectile"), Description("The force the projectile transfers on impact")]
        public float Punch { get; set; }

        [Category("Projectile"), Description("The amount of projectiles fired at a time")]
        public int Count { get; set; }

        /// <summary>
        /// The spread applies to each side. Example: 15 lets projectiles leave anywhere from -15°
        /// to +15°, a 30° arc in total.
        /// </summary>
        [Category("Projectile"), Description("How much the projectiles spread out. Measured in degrees to each side of 0")]
        public float Spread { get; set; }

        [Category("Projectile"), Description("How much force the weapon is pushed back with when fireing")]
        public float Recoil { get; set; }

        /// <summary>
        /// MinVelocity and MaxVelocity bound the range the start speed is drawn from, so
        /// MinVelocity should not exceed MaxVelocity.
        /// </summary>
        [Category("Projectile"), Description("The minimum start speed of the projectile")]
        public float MinVelocity { get; set; }

        [Category("Projectile"), Description("The maximum start speed of the projectile")]
        public float MaxVelocity { get; set; }
    }

    public class AmmoWeaponSettings : WeaponSettings
    {
        [Category("Ammo"), Description("The amount of projectiles that can be fired without reloading")]
        public int Capacity { get; set; }

        /// <summary>
        /// Despite its name, this is the interval in milliseconds between shots, per its
        /// description.
        /// </summary>
        [Category("Ammo"), Description("How fast the weapon reloads (miliseconds between each shot")]
        public int ReloadTime { get; set; }
    }

    public class MetalSpitterWeaponSettings : WeaponSettings
    {
        [Category("MetalSpit"), Description("The amount of time before the fragments disappear")]
        public float Duration { get; set; }

        /// <summary>
        /// Applies to each fragment while it flies, reducing the speed that DamageFar and PunchFar
        /// scale with.
        /// </summary>
        [Category("MetalSpit"), Description("The rate at which the fragments slow down")]
        public float Damping { get; set; }

        [Category("MetalSpit"), Description("How much damage the projectile inflicts on impact relative to it's current speed")]
        public float DamageFar { get; set; }

        [Category("MetalSpit"), Description("The force the fragment transfers on impact relative to it's current speed")]
        public float PunchFar { get; set; }
    }
}
