/*
 * Builds one factory per module name in its constructor from the game's weapon settings, then
 * looks factories up by name. Each name is also used as the asset file name under the weapons
 * composites folder, so a key and its content file must share the same name.
 */
using System.Collections.Generic;
using Bismuth.Framework.Composite;
using WarCrawlers.Actors.Weapons;
using WarCrawlers.Settings;

namespace WarCrawlers.Actors
{
    public class ModuleFactories
    {
        public MainGame Game { get; private set; }
        private Dictionary<string, ModuleFactory> _factories = new Dictionary<string, ModuleFactory>();

        public ModuleFactories(MainGame game)
        {
            Game = game;

            Add("PixiGun", game.Weapons.PixiGun);
            Add("TheWeasel", game.Weapons.TheWeasel);
            Add("ThunderJack", game.Weapons.ThunderJack);
            Add("MetalSpitter", game.Weapons.MetalSpitter);
            Add("Minigun", game.Weapons.Minigun);
            Add("HomeWrecker", game.Weapons.HomeWrecker);
            Add("FusionCannon", game.Weapons.FusionCannon);

            Add("ACannon", game.Weapons.ACannon);

            Add("Armor", game.Weapons.Armor);

            Add("Booster", game.Weapons.Booster);
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a duplicate name. For example, "Armor" gets
        /// the asset path "Composites/Weapons/Armor".
        /// </summary>
        private void Add(string name, ModuleSettings settings)
        {
            _factories.Add(name, new ModuleFactory(Game, settings, "Composites/Weapons/" + name));
        }

        /// <summary>
        /// An unregistered name throws KeyNotFoundException.
        /// </summary>
        public ModuleFactory this[string name]
        {
            get
            {
                return _factories[name];
            }
        }
    }
}
