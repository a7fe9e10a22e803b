/*
 * Keeps a game, module settings and an asset name, and creates a configured module from them each
 * time Create is called.
 */
using Bismuth.Framework.Composite;
using Microsoft.Xna.Framework.Content;
using WarCrawlers.Settings;
using Bismuth.Framework.Xml;

namespace WarCrawlers.Actors
{
    public class ModuleFactory
    {
        public MainGame Game { get; private set; }
        public ModuleSettings Settings { get; private set; }
        public string AssetName { get; private set; }

        public ModuleFactory(MainGame game, ModuleSettings settings, string assetName)
        {
            Game = game;
            Settings = settings;
            AssetName = assetName;
        }

        public Module Create()
        {
            // Game and World are assigned before LoadContent and Setup run. The settings are
            // applied last, after content has loaded.
            var module = Game.ContentManager.Load<Module>(AssetName);
            module.Game = Game;
            module.World = Game.WarZoneScene.World;
            module.LoadContent(Game.ContentManager);
            module.Setup(Settings);

            return module;
        }
    }
}
