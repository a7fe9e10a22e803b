/*
 * Tuning values for a weapon's spray of fragments, grouped under the MetalSpit category. The
 * Category and Description attributes from System.ComponentModel are metadata for tools such as
 * property grids and have no effect on play. Damage and punch are stated relative to a fragment's
 * current speed, and the two velocity values bound its start speed.
 */
using System.Xml.Serialization;
using System.ComponentModel;

namespace WarCrawlers.Settings
{
    public class ACannonWeaponSettings : WeaponSettings
    {
        [Category("MetalSpit")]
        [Description("How much damage the fragments inflict relative to their current speed")]
        public float DamageFar { get; set; }

        [Description("How much force the fragments transfer on impact relative to their current speed")]
        [Category("MetalSpit")]
        public float PunchFar { get; set; }

        [Description("The amount of time before the fragments disappear")]
        [Category("MetalSpit")]
        public float FragmentDuration { get; set; }

        [Category("MetalSpit")]
        [Description("The rate at which the fragments slow down")]
        public float FragmentDamping { get; set; }

        [Description("The amount of fragments fired")]
        [Category("MetalSpit")]
        public int FragmentCount { get; set; }

        [Description("The minimum start speed of the fragments")]
        [Category("MetalSpit")]
        public float FragmentMinVelocity { get; set; }

        [Category("MetalSpit")]
        [Description("The maximum start speed of the fragments")]
        public float FragmentMaxVelocity { get; set; }

    }
}
