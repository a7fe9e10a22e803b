/*
 * Tuning values for a heat-seeking rocket, shown under the Rocket category. They set its lifetime
 * and the delay before homing starts, both in milliseconds per their descriptions, and how quickly
 * it can turn.
 */
using System.Xml.Serialization;
using Genetics.Numeric;
using Bismuth.Framework.Utility;
using System.ComponentModel;

namespace WarCrawlers.Settings
{
    public class HomeWreckerWeaponSettings : WeaponSettings
    {
        [Category("Rocket")]
        [Description("The amount of time before the rocket disappear (in milliseconds)")]
        public float Duration { get; set; }

        [Category("Rocket")]
        [Description("The amount of time befor the heatseeker kicks in (in milliseconds)")]
        public float ArmedTimer { get; set; }
        
        [Category("Rocket")]
        [Description("The rocket's ability to adjoust it's course")]
        public float RotationSpeed { get; set; }
    }
}
