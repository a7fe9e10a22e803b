/*
 * Acts as one 168-by-168 save/load slot in the builder's store layer. Initialize looks up the
 * named child nodes once, and LoadContent starts a white-noise animation at a random frame rate.
 * Each Update turns the caller-set flags IsEmpty, IsSave, IsAutoSave and IsMouseOver into child
 * visibility and a background tint. Load rebuilds the preview from a preset. Initialize and
 * LoadContent must run before Update, because Update dereferences the found nodes and the
 * animation.
 */
using System;
using Microsoft.Xna.Framework;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Sprites;
using Bismuth.Framework.Content;
using Bismuth.Framework.Animations;
using Bismuth.Framework.Animations.EasingFunctions;
using Bismuth.Framework;
using WarCrawlers.Settings;
using WarCrawlers.Actors.Weapons;

namespace WarCrawlers.Actors.Builder.Layers
{
    public class StoreSlot : Actor
    {
        INode _host;

        INode _crawler;

        Sprite _background;

        INode _empty;
        INode _load;
        INode _save;
        INode _forbidden;

        Animation _whiteNoise;

        public INode Crawler { get { return _crawler; } }

        public override void Initialize()
        {
            _host = NodeTree.Find(this, "Host");
            _crawler = NodeTree.Find(this, "Crawler");
            _background = NodeTree.Find<Sprite>(this, "Background");
            _empty = NodeTree.Find(this, "Empty");

            _load = NodeTree.Find(this, "Load");
            _save = NodeTree.Find(this, "Save");
            // The node named "AutoSave" is kept as the forbidden marker and is shown when the slot
            // is in save mode and flagged as auto-save.
            _forbidden = NodeTree.Find(this, "AutoSave");

        }

        public void LoadContent(IContentManager contentManager)
        {
            _whiteNoise = contentManager.Load<Animation>("Animations/Builder/Layers/StoreLayer#WhiteNoise", true);
            // Each slot draws its own random frame rate, so several slots on screen can run the
            // noise at different speeds.
            _whiteNoise.Fps = RandomHelper.Next(6, 10);
            _whiteNoise.Bind(this);
            _whiteNoise.Play();
        }

        public bool IsMouseOver { get; set; }

        public bool IsEmpty { get; set; }

        public bool IsSave { get; set; }

        public bool IsAutoSave { get; set; }

        public override void Update(GameTime gameTime)
        {
            _whiteNoise.Update(gameTime);

            // The empty marker and the crawler preview are mutually exclusive here, but the
            // auto-save check below may hide the empty marker again.
            _empty.IsVisible = IsEmpty;
            _crawler.IsVisible = !IsEmpty;

            // Update rewrites the forbidden marker's visibility every frame, so a ShowForbidden or
            // HideForbidden call only lasts until the next Update.
            if (IsAutoSave && IsSave)
            {
                _forbidden.IsVisible = true;
                _empty.IsVisible = false;
            }
            else
            {
                _forbidden.IsVisible = false;
            }

            // In save mode on a non-auto-save slot, the hover tint is teal for an empty slot and
            // red for an occupied one. In load mode only occupied slots react, with teal. The
            // prompts are only ever turned on here and turned off when the mouse leaves.
            if (IsMouseOver)
            {
                if (IsSave)
                {
                    if (!IsAutoSave)
                    {
                        _save.IsVisible = true;

                        if (IsEmpty)
                        {
                            _background.Color = new Color(0, 64, 64);
                        }
                        else
                        {
                            _background.Color = new Color(180, 10, 00);
                        }
                    }
                }
                else
                {
                    if (!IsEmpty)
                    {
                        _load.IsVisible = true;
                        _background.Color = new Color(0, 64, 64);
                    }
                }
            }
            else
            {
                // Leaving the slot resets the tint to black and hides both prompts.
                _background.Color = Color.Black;
                _load.IsVisible = _save.IsVisible = false;
            }
        }

        public void ShowForbidden()
        {
            _forbidden.IsVisible = true;
            _empty.IsVisible = false;
        }

        public void HideForbidden()
        {
            _forbidden.IsVisible = false;
        }

        public void Load(WarCrawlerPreset preset, ModuleFactories factories)
        {
            // The host is cleared first, so a null preset leaves it empty instead of still showing
            // the previous crawler.
            _host.Children.Clear();

            IsEmpty = preset == null;

            if (preset != null)
            {
                foreach (var data in preset.Weapons)
                {
                    // The factory is chosen by the entry's Type, and each created module takes the
                    // saved local position and rotation under Host.
                    Module mod = factories[data.Type].Create();
                    mod.Position = data.Position;
                    mod.Rotation = data.Rotation;
                    _host.Children.Add(mod);
                }
            }
        }

        public override Bismuth.Framework.BoundingBox2 GetBounds()
        {
            // Returns a fixed 168-square box from the local origin, whatever child nodes are
            // visible.
            return new BoundingBox2(0, 0, 168, 168);
        }

    }
}
