/*
 * Shows a panel of slots for saving and loading presets in the build zone. Initialize loads and
 * binds the In and Out animations, collects the StoreSlot descendants, marks slot 0 as the
 * autosave slot and reads this player's preset file. Open and Close only record the requested
 * state. Update turns that request into playing In or Out, and hides the layer when Out finishes.
 * While neither animation plays, Update tracks the hovered slot. When the action is pressed, it
 * saves the crawler's modules into that slot or rebuilds the crawler from the slot's preset, then
 * closes the store.
 */
namespace WarCrawlers.Actors.Builder.Layers
{
    #region Using Directives

    using System.Collections.Generic;

    using Bismuth.Framework;
    using Bismuth.Framework.Animations;
    using Bismuth.Framework.Animations.Timelines;
    using Bismuth.Framework.Composite;
    using Bismuth.Framework.Particles;
    using Bismuth.Framework.Xml;

    using Microsoft.Xna.Framework;

    using WarCrawlers.Effects;
    using WarCrawlers.Settings;

    #endregion

    public class StoreLayer : Node
    {
        #region Fields

        /// <summary>
        /// There is one preset per slot, at the same index, and a null entry means an empty slot.
        /// LoadSlots and Update index this by slot position, so it needs at least as many entries
        /// as there are slots.
        /// </summary>
        private WarCrawlerPreset[] _presets;

        private Animation _in;
        private Animation _out;
        private XmlSerializer<WarCrawlerPreset[]> _serializer = new XmlSerializer<WarCrawlerPreset[]>();
        private List<StoreSlot> _slots = new List<StoreSlot>();
        /// <summary>
        /// _isOpen becomes true only when In finishes and false only when Out finishes. _isOpening
        /// is the state that Open and Close request, and Update acts whenever the two differ.
        /// </summary>
        private bool _isOpen;
        private bool _isOpening;
        private bool _isSave;
        /// <summary>
        /// This remembers the hovered slot, so the hover sound plays once on entering a slot and
        /// not on every frame.
        /// </summary>
        private StoreSlot _lastMouseOver;
        /// <summary>
        /// This is set when reading the save file throws. While it is set, AutoSave does nothing,
        /// so the unread file is not overwritten; a successful Save clears it.
        /// </summary>
        private bool _loadFailed;
        #endregion

        #region Public Properties

        public MainGame Game { get; set; }

        public BuildZone BuildZone { get; set; }

        public WarCrawler Crawler { get; set; }

        #endregion

        #region Public Methods

        public void Open()
        {
            this._isOpening = true;
        }

        public void Close()
        {
            this._isOpening = false;
        }

        public bool IsSave
        {
            get
            {
                return _isSave;
            }

            set
            {
                _isSave = value;
            }
        }

        #endregion

        #region Public Virtual Methods

        public void Initialize()
        {
            this._in = Game.ContentManager.Load<Animation>("Animations/Builder/Layers/StoreLayer#In", true);
            this._out = Game.ContentManager.Load<Animation>("Animations/Builder/Layers/StoreLayer#Out", true);
            this._in.Bind(this);
            this._out.Bind(this);
            this._in.Update(0);

            // Slot order from FindAll sets every slot index used here, and the same index is used
            // into _presets. The code below assumes at least four slots.
            NodeTree.FindAll(this, this._slots);

            this.IsVisible = false;

            this._slots[0].IsAutoSave = true;

            for (int i = 0; i < 4; i++)
            {
                this._slots[i].LoadContent(this.Game.ContentManager);
            }

            // Load needs BuildZone (for the player index) and Crawler (for the game) to be set
            // before Initialize runs.
            this.Load();
        }

        private string GetFileName()
        {
            // For example, PlayerIndex.Two gives "Saves\Player2", because the enum value is
            // shifted to a 1-based number.
            return FileHelper.CleanPath("Saves\\Player" + (((int)this.BuildZone.PlayerInput.PlayerIndex) + 1));
        }

        public void Load()
        {
            try
            {
                this._loadFailed = false;
                string fileName = GetFileName();
                if (System.IO.File.Exists(fileName))
                {
                    this._presets = this._serializer.Load(fileName);
                }
                else
                {
                    // A missing file means no saves yet, not a failure, so the layer starts with
                    // four null presets and autosave may create the file.
                    this._presets = new WarCrawlerPreset[4];
                }
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.Message);
                // Any read error falls back to empty presets and blocks autosave.
                this._loadFailed = true;
                this._presets = new WarCrawlerPreset[4];
            }
            // Slots are refreshed whether or not reading succeeded.
            LoadSlots();
        }

        private void LoadSlots()
        {
            ModuleFactories factories = new ModuleFactories(Crawler.Scene.Game);
            for (int i = 0; i < _slots.Count; i++)
            {
                _slots[i].Load(_presets[i], factories);
            }
        }

        private void Load(WarCrawlerPreset preset)
        {
            ModuleFactories factories = new ModuleFactories(Crawler.Scene.Game);

            // Detaching walks a snapshot, so changes to Crawler.Modules during the loop do not
            // affect it. Each removed module's price is refunded before the preset's modules are
            // charged.
            Module[] modules = Crawler.Modules.ToArray();

            foreach (Module m in modules)
            {
                BuildZone.Credits += m.Price;
                Crawler.Deattach(m);
            }

            foreach (WeaponPreset w in preset.Weapons)
            {
                // w.Type is the class name that CreatePreset recorded with GetType().Name, and it
                // selects the factory.
                Module module = factories[w.Type].Create();
                module.ActionIndex = w.ActionIndex;
                module.Rotation = w.Rotation;
                this.BuildZone.Credits -= module.Price;
                // Stored positions are offsets from the crawler; adding the crawler's world
                // position gives the attach point.
                Crawler.Attach(module, NodeTree.GetWorldPosition(Crawler) + w.Position);
                // World transforms are refreshed after each attach, before the next weapon is
                // placed.
                NodeTree.Update(module, new GameTime());
                NodeTree.UpdateWorldValues(Crawler);
            }
        }

        public void AutoSave()
        {
            if (this._loadFailed)
            {
                return;
            }

            // Only slot 0 is rewritten, but Save writes the whole array.
            this._presets[0] = CreatePreset();
            Save();
        }

        public void Save()
        {
            try
            {
                if (!System.IO.Directory.Exists("Saves"))
                {
                    System.IO.Directory.CreateDirectory("Saves");
                }

                this._serializer.Save(GetFileName(), this._presets);
                // A successful write re-enables AutoSave after an earlier failed load.
                this._loadFailed = false;
            }
            catch (System.Exception e)
            {
                // Write errors are only logged, and the previous value of _loadFailed is kept.
                System.Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// This records each module's class name, action index, local position and rotation, which
        /// is what Load(preset) reads back.
        /// </summary>
        private WarCrawlerPreset CreatePreset()
        {
            WarCrawlerPreset preset = new WarCrawlerPreset();
            preset.Weapons = new List<WeaponPreset>();

            foreach (Module m in Crawler.Modules)
            {
                preset.Weapons.Add(new WeaponPreset()
                              {
                                  Type = m.GetType().Name,
                                  ActionIndex = m.ActionIndex,
                                  Position = m.Position,
                                  Rotation = m.Rotation
                              });
            }

            return preset;
        }

        public override void Update(GameTime gameTime)
        {
            // Play runs every frame until the animation finishes. The cue plays only on a frame
            // where the animation is not yet playing, so it sounds once for each transition.
            if (_isOpen)
            {
                if (!_isOpening)
                {
                    if (_out.State != AnimationState.Playing)
                    {
                        MainGame.SoundManager.GetCue("SlotsClose").Play();
                    }

                    _out.Play();
                }
            }
            else
            {
                if (_isOpening)
                {
                    if (_in.State != AnimationState.Playing)
                    {
                        MainGame.SoundManager.GetCue("SlotsOpen").Play();
                    }

                    _in.Play();
                    // The layer becomes visible as soon as opening starts, so the slide-in is
                    // drawn.
                    this.IsVisible = true;

                    this._slots[0].IsSave = _isSave;
                }
            }

            // A hidden layer skips its animations, slot input and base.Update.
            if (!this.IsVisible)
            {
                return;
            }

            this._in.Update(gameTime);
            this._out.Update(gameTime);

            // When Out finishes, the panel is fully closed: the flag clears and the layer is
            // hidden again.
            if (this._out.State == AnimationState.Finished)
            {
                this._out.Reset();
                this._isOpen = false;
                this.IsVisible = false;
                this._slots[0].IsSave = this._isSave;
            }

            if (this._in.State == AnimationState.Finished)
            {
                this._in.Reset();
                this._isOpen = true;
            }

            // Slot input is ignored while the panel slides.
            if (this._in.State == AnimationState.Playing || this._out.State == AnimationState.Playing)
            {
                return;
            }

            Vector2 mouse = this.BuildZone.Grabber.WorldPosition;

            bool check = false;

            for (int i = 0; i < this._slots.Count; i++)
            {
                StoreSlot slot = this._slots[i];
                this._slots[i].IsSave = IsSave;
                slot.IsMouseOver = slot.GetWorldBounds().Contains(mouse);

                if (slot.IsMouseOver)
                {
                    check = true;

                    // The hover sound plays only on entering a slot that can be chosen. In save
                    // mode that is a non-autosave slot, and in load mode it is a non-empty slot.
                    if (this._lastMouseOver != slot)
                    {
                        if (slot.IsSave && !slot.IsAutoSave)
                        {
                            MainGame.SoundManager.GetCue("MenuUpDown").Play();
                        }
                        else if (!slot.IsSave && !slot.IsEmpty)
                        {
                            MainGame.SoundManager.GetCue("MenuUpDown").Play();
                        }

                        this._lastMouseOver = slot;
                    }

                    if (this.BuildZone.PlayerInput.Action.IsPressedOnce)
                    {
                        MainGame.SoundManager.GetCue("MenuSelect").Play();
                        ModuleFactories factories = new ModuleFactories(Crawler.Scene.Game);
                        // In save mode, pressing on the autosave slot changes nothing. In load
                        // mode, pressing on a null preset changes nothing. Either way the store
                        // still closes below.
                        if ((this._isSave))
                        {
                            if (!slot.IsAutoSave)
                            {
                                this._presets[i] = this.CreatePreset();
                                Save();
                                // The slot re-reads the new preset so that it shows what was just
                                // saved.
                                this._slots[i].Load(this._presets[i], factories);
                            }
                        }
                        else
                        {
                            if (this._presets[i] != null)
                            {
                                Load(this._presets[i]);
                            }
                        }

                       this.BuildZone.CloseStore();
                    }
                }
            }

            // When no slot is hovered, the last hovered slot is forgotten, so moving back onto the
            // same slot plays its sound again.
            if (!check)
            {
                _lastMouseOver = null;
            }

            base.Update(gameTime);
        }

        #endregion
    }
}
