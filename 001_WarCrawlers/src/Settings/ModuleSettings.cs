/*
 * Settings classes for crawler modules: ModuleSettings holds the fields common to every module,
 * and BoosterSettings adds the boost strength. The Category and Description attributes only group
 * and describe each property for tools that read System.ComponentModel metadata; they change
 * nothing at runtime.
 */
using System.ComponentModel;

using WarCrawlers.Actors;
using Bismuth.Framework.Animations.EasingFunctions;

namespace WarCrawlers.Settings
{
    public class ModuleSettings
    {
        [Category("Common"),Description("The name of the weapon")]
        public string Name { get; set; }
        [Category("Common"),Description("A short description of how the weapon works")]
        public string[] Description { get; set; }

        [Category("Weapon"),Description("How much the weapon costs")]
        public int Price { get; set; }
        [Category("Weapon"), Description("How much damage the weapon can sustain before breaking")]
        public float HealthPoints { get; set; }
        [Category("Weapon"), Description("The amount of time between each shot")]
        public float Cooldown { get; set; }
        [Category("Weapon"), Description("Determins if you can hold down the button (auto) or have to press for each shot (semi)")]
        public TriggerMode TriggerMode { get; set; }
    }

    public class BoosterSettings : ModuleSettings
    {
        [Category("Booster"), Description("How powerful the turbo boost is")]
        public float Boost { get; set; }
    }
}
