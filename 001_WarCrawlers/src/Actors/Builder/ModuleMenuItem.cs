/*
 * Builder menu entries that show a module's name and price and can produce the module itself.
 * Assigning Settings copies the name and price into Title and Price, so each subclass sets
 * Settings in its Initialize before calling base.Initialize. The base then finds the "Title",
 * "Price" and "Dollar" text nodes among its children and fills them from those values. Hit testing
 * checks a point against the item's bounds in world space. Each concrete item pairs one weapon
 * settings entry from the game with the content path that CreateModule loads.
 */
using System;
using System.Linq;
using Bismuth.Framework;
using Microsoft.Xna.Framework;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Content;
using WarCrawlers.Settings;
using WarCrawlers.Actors.Weapons;

namespace WarCrawlers.Actors.Builder
{
    public abstract class ModuleMenuItem : BuilderMenuItem
    {
        private ModuleSettings _settings;
        public string Title { get; private set; }
        public int Price { get; private set; }

        public TextArea TitleTextArea { get; set; }
        public TextArea PriceTextArea { get; set; }

        public ModuleSettings Settings
        {
            get { return _settings; }
            // Title and Price keep the values read at assignment, so later edits to the settings
            // object do not reach them or the text areas.
            set
            {
                _settings = value;
               this. Title = _settings.Name;
               this.Price = _settings.Price;
            }
        }

        /// <summary>
        /// Settings must already be set when this runs; otherwise the title text is null and the
        /// price shows 0.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            this.TitleTextArea = NodeTree.Find<TextArea>(this, "Title");
            this.TitleTextArea.Color = Color.White;
            this.TitleTextArea.Font = this.Game.SystemFont;
            this.TitleTextArea.Text = this.Title;

            this.PriceTextArea = NodeTree.Find<TextArea>(this, "Price");
            this.PriceTextArea.Color = Color.White;
            this.PriceTextArea.Font = this.Game.SystemFont;
            this.PriceTextArea.Text = this.Price.ToString();
            this.PriceTextArea.TextAdjustment = TextAdjustment.Right;

            TextArea dollar = NodeTree.Find<TextArea>(this, "Dollar");
            dollar.Color = Color.White;
            dollar.Font = this.Game.SystemFont;
            dollar.Text = "$";
        }

        public abstract Module CreateModule();

        public override BoundingBox2 GetBounds()
        {
            // Local bounds built from -64 and 64; HitTest compares points against their
            // world-space form from GetWorldBounds.
            return new BoundingBox2(-64, 64);
        }
        public override bool HitTest(Vector2 position)
        {
            return this.GetWorldBounds().Contains(position);
        }
    }

    public class PixiGunMenuItem : ModuleMenuItem
    {
        public override void Initialize()
        {
            // Set before base.Initialize so the base fills the Title and Price text nodes with
            // these values.
            this.Settings = this.Game.Weapons.PixiGun;
            base.Initialize();
        }
        public override Module CreateModule()
        {
            return this.Game.ContentManager.Load<PixiGun>("Composites/Weapons/PixiGun");
        }
    }
    public class MetalSpitterMenuItem : ModuleMenuItem
    {
        public override void Initialize()
        {
            this.Settings = this.Game.Weapons.MetalSpitter;
            base.Initialize();
        }
        public override Module CreateModule()
        {
            return this.Game.ContentManager.Load<MetalSpitter>("Composites/Weapons/MetalSpitter");
        }
    }
}
