/*
 * Runs one player's slot in the build screen. A Grabber driven by PlayerInput buys modules from
 * menu items, pulls modules off the WarCrawler, and drops them back on or into the bin; other menu
 * items toggle ready state, team colour and the load/save store. Initialize dereferences Game,
 * PlayerInput, Crawler, SceneNode and Gate, so they must be set first; it finds every menu item
 * and layer under Gate and hands each the same references. Update handles one action press per
 * frame, branching on what the Grabber hits and whether it already holds a module, then recomputes
 * visibility from HasJoined, IsClosing and positions. Credits is a running balance: a purchase
 * subtracts a module's Price, and trashing that module adds it back.
 */
using System;
using System.Collections.Generic;
using Bismuth.Framework;
using Bismuth.Framework.Animations;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Particles;
using Bismuth.Framework.Physics.Shapes;
using Bismuth.Framework.Sprites;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WarCrawlers.Actors.Builder.Layers;
using WarCrawlers.Input;

namespace WarCrawlers.Actors.Builder
{
    public class BuildZone : Actor
    {
        /// <summary>
        /// Every ModuleMenuItem under SceneNode, collected once in Initialize;
        /// MouseOverModuleMenuItem scans them in this order and returns the first hit.
        /// </summary>
        private readonly List<ModuleMenuItem> _moduleMenuItems = new List<ModuleMenuItem>();

        /// <summary>
        /// Found under Gate in Initialize; Update sets its visibility, glow, hovered module and
        /// controller flag every frame.
        /// </summary>
        private ButtonBindingLayer _buttonBindingLayer;

        public MainGame           Game       { get; set; }
        public INode              SceneNode  { get; set; }
        public BoundingBox2       Bounds     { get; set; }
        public WarCrawler         Crawler    { get; set; }
        public Grabber            Grabber    { get; set; }
        public PlayerInput        PlayerInput { get; set; }
        public Gate               Gate       { get; set; }
        public TextArea           CreditsTextArea       { get; set; }
        /// <summary>
        /// Shown in CreditsTextArea. It starts from the build menu's value, goes down only through
        /// purchases the player can afford, and goes up when a held module is trashed.
        /// </summary>
        public int                Credits    { get; set; }
        /// <summary>
        /// HasJoined gates all interaction in Update; IsClosing, set by Close, blocks it again even
        /// for a joined player.
        /// </summary>
        public bool               HasJoined  { get; set; }
        public bool               IsClosing  { get; set; }
        public ReadyMenuItem      ReadyMenuItem  { get; set; }
        public TeamMenuItem       TeamMenuItem   { get; set; }
        public LoadSaveMenuItem   LoadMenuItem   { get; set; }
        public LoadSaveMenuItem   SaveMenuItem   { get; set; }
        public StoreLayer         StoreLayer       { get; set; }
        public DescriptionLayer   DescriptionLayer { get; set; }

        public override void Initialize()
        {
            // The Grabber starts hidden; Update shows it only after the player joins and the
            // gate's open animation completes.
            Grabber = Game.ContentManager.Load<Grabber>("Composites/Builder/Grabber", true);
            Grabber.IsVisible = false;
            Grabber.Game = Game;
            Grabber.PlayerInput = PlayerInput;
            Grabber.Crawler = Crawler;
            Grabber.Initialize();

            SceneNode.Children.Add(Grabber);

            // Found by type alone, so this takes whichever TextArea under Gate NodeTree.Find
            // returns; the dollar sign is a separate TextArea looked up by name.
            CreditsTextArea = NodeTree.Find<TextArea>(Gate);
            CreditsTextArea.Color = Color.White;
            CreditsTextArea.Font = Game.SystemFont;
            CreditsTextArea.TextAdjustment = TextAdjustment.Right;

            var dollar = NodeTree.Find<TextArea>(Gate, "Dollar");
            dollar.Color = Color.White;
            dollar.Font = Game.SystemFont;
            dollar.Text = "$";

            ReadyMenuItem  = NodeTree.Find<ReadyMenuItem>(Gate);
            TeamMenuItem   = NodeTree.Find<TeamMenuItem>(Gate);
            LoadMenuItem   = NodeTree.Find<LoadSaveMenuItem>(Gate, "Load");
            SaveMenuItem   = NodeTree.Find<LoadSaveMenuItem>(Gate, "Save");

            // Collected from SceneNode rather than Gate, so menu items anywhere in the scene are
            // hover-tested.
            NodeTree.FindAll(SceneNode, _moduleMenuItems);

            ParticleEmitterTree.Bind(Gate, Game.BuildZoneScene.ParticleSystems);

            Credits = Game.Game.BuildMenu.Credits;

            _buttonBindingLayer = NodeTree.Find<ButtonBindingLayer>(Gate);
            _buttonBindingLayer.Game = Game;
            _buttonBindingLayer.Crawler = Crawler;
            _buttonBindingLayer.PlayerInput = PlayerInput;
            _buttonBindingLayer.Initialize();

            StoreLayer = NodeTree.Find<StoreLayer>(Gate);
            StoreLayer.Game = Game;
            StoreLayer.BuildZone = this;
            StoreLayer.Crawler = Crawler;
            StoreLayer.Initialize();

            DescriptionLayer = NodeTree.Find<DescriptionLayer>(Gate);
            DescriptionLayer.Game = Game;
            DescriptionLayer.Grabber = Grabber;
            DescriptionLayer.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            // Computed first because the pick-up and drop branches and the bin visibility below
            // all read IsInsideBounds.
            Grabber.IsInsideBounds = Bounds.Contains(Grabber.Position);
            // The hit is taken once per frame, even without a press, and is reused for the glow
            // and hover settings at the end.
            INode hit = Grabber.Hit();

            if (HasJoined && !IsClosing)
            {
                // IsPressedOnce makes each press act once. The branch then splits on whether the
                // Grabber is empty or already holds a module.
                if (PlayerInput.Action.IsPressedOnce)
                {
                    if (Grabber.Module == null)
                    {
                        if (hit != null)
                        {
                            if (hit == ReadyMenuItem)
                            {
                                MainGame.SoundManager.GetCue("Button").Play();
                                // Toggling ready also closes any open load or save store.
                                ReadyMenuItem.IsReady = !ReadyMenuItem.IsReady;
                                CloseStore();
                            }
                            else if (hit == TeamMenuItem)
                            {
                                MainGame.SoundManager.GetCue("Button").Play();
                                TeamMenuItem.Click();

                                // The team number selects the texture by name; for example, team 2
                                // loads Textures/WarCrawler02. The eye and core-light sprites are
                                // retextured, and ready is cleared so a team change has to be
                                // confirmed again.
                                var newTexture = Game.ContentManager.Load<Texture2D>("Textures/WarCrawler0" + (int)TeamMenuItem.Team);
                                var eye1 = NodeTree.Find<Sprite>(Crawler, "Eye1");
                                var eye2 = NodeTree.Find<Sprite>(Crawler, "Eye2");
                                var coreLight = NodeTree.Find<Sprite>(Crawler, "CoreLight");

                                TextureHelper.ReplaceTexture(eye1, eye1.Texture, newTexture);
                                TextureHelper.ReplaceTexture(eye2, eye2.Texture, newTexture);
                                TextureHelper.ReplaceTexture(coreLight, coreLight.Texture, newTexture);

                                ReadyMenuItem.IsReady = false;
                                CloseStore();
                            }
                            else if (hit == LoadMenuItem)
                            {
                                MainGame.SoundManager.GetCue("Button").Play();
                                // Load and Save share one StoreLayer. Pressing the selected one
                                // closes the store. Pressing one while the other is selected keeps
                                // the store open and only switches IsSave and the selection.
                                // Pressing one with neither selected opens the store.
                                if (LoadMenuItem.IsSelected)   StoreLayer.Close();
                                else if (!SaveMenuItem.IsSelected) StoreLayer.Open();

                                StoreLayer.IsSave = false;
                                ReadyMenuItem.IsReady = false;
                                SaveMenuItem.IsSelected = false;
                                LoadMenuItem.IsSelected = !LoadMenuItem.IsSelected;
                            }
                            else if (hit == SaveMenuItem)
                            {
                                MainGame.SoundManager.GetCue("Button").Play();
                                // Same as the Load branch, with IsSave set to true.
                                if (SaveMenuItem.IsSelected)   StoreLayer.Close();
                                else if (!LoadMenuItem.IsSelected) StoreLayer.Open();

                                StoreLayer.IsSave = true;
                                ReadyMenuItem.IsReady = false;
                                LoadMenuItem.IsSelected = false;
                                SaveMenuItem.IsSelected = !SaveMenuItem.IsSelected;
                            }
                            else if (hit is ModuleMenuItem)
                            {
                                ModuleMenuItem newModuleMenuItem = (ModuleMenuItem)hit;
                                // A purchase needs Credits at least equal to Price. For example,
                                // 100 credits against a price of 120 ignores the press silently.
                                if (Credits >= newModuleMenuItem.Price)
                                {
                                    MainGame.SoundManager.GetCue("Button").Play();
                                    Credits -= newModuleMenuItem.Price;

                                    newModuleMenuItem.Click();

                                    Module newModule = newModuleMenuItem.CreateModule();
                                    // The Price is copied onto the module so that trashing it
                                    // later refunds exactly what was paid.
                                    newModule.Price = newModuleMenuItem.Price;
                                    newModule.World = Game.WarZoneScene.World;
                                    newModule.Game = Game;
                                    newModule.LoadContent(Game.ContentManager);
                                    newModule.Setup(newModuleMenuItem.Settings);
                                    
                                    Grabber.Grab(newModule);
                                    ReadyMenuItem.IsReady = false;
                                    CloseStore();
                                }
                            }
                            else if (hit is Module)
                            {
                                // A module can only be pulled off the crawler while the Grabber is
                                // inside the build bounds and the store is hidden.
                                if (Grabber.IsInsideBounds && !StoreLayer.IsVisible)
                                {
                                    MainGame.SoundManager.GetCue("Drill").Play();
                                    Module module = (Module)hit;
                                    // The Grabber jumps to the module's world position, and the
                                    // detached module's local position is zeroed, so once grabbed
                                    // it sits at the Grabber's own position.
                                    Grabber.Position = NodeTree.GetWorldPosition(module);
                                    Crawler.Deattach(module);
                                    module.Position = Vector2.Zero;
                                    Grabber.Grab(module);
                                    ReadyMenuItem.IsReady = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Holding a module has three outcomes: a valid spot attaches it, a spot
                        // outside the bounds trashes it for a refund, and an invalid spot inside
                        // the bounds does nothing, so the module stays held.
                        if (Grabber.IsValidPosition)
                        {
                            MainGame.SoundManager.GetCue("Drill").Play();
                            Module module = Grabber.Module;
                            // Read before Drop, while the module is still held, and used as the
                            // attach point on the crawler.
                            Vector2 worldPosition = NodeTree.GetWorldPosition(module);
                            Grabber.Drop();
                            // The module is bound to whichever action button PlayerInput reports
                            // as pressed at the moment of the drop.
                            module.ActionIndex = PlayerInput.GetIndexOfPressedAction();
                            Crawler.Attach(module, worldPosition);
                            ReadyMenuItem.IsReady = false;
                        }
                        else if (!Grabber.IsInsideBounds)
                        {
                            MainGame.SoundManager.GetCue("Trash").Play();
                            Credits += Grabber.Module.Price;
                            Grabber.Drop();
                        }
                    }
                }

                // Runs every frame, not only on a press; when nothing is hovered the description
                // keeps its previous text.
                ModuleMenuItem mouseOverModuleMenuItem = MouseOverModuleMenuItem();
                if (mouseOverModuleMenuItem != null)
                {
                    DescriptionLayer.Text = mouseOverModuleMenuItem.Settings.Description;
                }

            }
            else if(PlayerInput.Action.IsPressedOnce && !Game.BuildZoneScene.IsAllReady)
            {
                // Reached when the player has not joined or the zone is closing. A press joins
                // only while the scene is not all ready; it places the Grabber on the crawler and
                // opens the gate.
                HasJoined = true;
                Grabber.Position = Crawler.WorldPosition;
                Gate.Open();
            }

            // Chained assignment: the crawler and the ready item are shown exactly when the player
            // has joined.
            Crawler.IsVisible = ReadyMenuItem.IsVisible = HasJoined;
            
            // Keeps the Grabber hidden during the gate's opening animation and after Close.
            Grabber.IsVisible = HasJoined && Gate.OpenAnimation.State == AnimationState.Completed && !IsClosing;
            CreditsTextArea.Text = Credits.ToString();

            Crawler.Team = TeamMenuItem.Team;

            UpdateXboxLight();
            
            // The cast requires the crawler's body shape to be a CircleShape. Squared values are
            // compared, so no square root is needed; with radius 40, the layer shows while the
            // Grabber is within 40 units of the crawler.
            float radius = ((CircleShape)Crawler.Body.Shape).Radius;
            _buttonBindingLayer.IsVisible = Vector2.DistanceSquared(Crawler.WorldPosition, Grabber.Position) < (radius * radius) && !IsClosing && !StoreLayer.IsVisible;
            // Glow needs the action held (not just pressed once), an empty Grabber, no hit, not
            // closing, and the Grabber inside BoundingBox2(-160, 160) shifted to the crawler's
            // world position.
            _buttonBindingLayer.AllowGlow = PlayerInput.Action.IsPressed && Grabber.Module == null && !IsClosing &&
                                            (new BoundingBox2(-160, 160) + Crawler.WorldPosition).Contains(Grabber.Position) && hit == null;

            // The bin shows exactly when a press would trash the held module, that is, when the
            // Grabber is outside the bounds.
            Grabber.GarbageBin.IsVisible = Grabber.Module != null && !Grabber.IsInsideBounds;
            // Red marks a negative balance.
            CreditsTextArea.Color = Credits < 0 ? Color.Red : Color.White;

            // Hover info is given only for a Module under an empty Grabber; a non-module hit or a
            // held module clears it.
            _buttonBindingLayer.MouseOver = Grabber.Module == null ? hit as Module : null;
        }

        /// <summary>
        /// Has no effect unless Load or Save is selected, so it can be called on any action that
        /// should dismiss the store.
        /// </summary>
        public void CloseStore()
        {
            if (LoadMenuItem.IsSelected || SaveMenuItem.IsSelected)
            {
                StoreLayer.Close();
                LoadMenuItem.IsSelected = false;
                SaveMenuItem.IsSelected = false;
            }
        }

        /// <summary>
        /// Called every Update. It shows the gate light indexed by this player's PlayerIndex while
        /// that gamepad is connected, and passes the same flag to the binding layer.
        /// </summary>
        public void UpdateXboxLight()
        {
            var gamePadState = GamePad.GetState(PlayerInput.PlayerIndex);
            var light = Gate.XboxLights[(int)PlayerInput.PlayerIndex];
            light.IsVisible = gamePadState.IsConnected;
            _buttonBindingLayer.IsControllerConnected = gamePadState.IsConnected;
        }

        /// <summary>
        /// IsClosing then blocks all interaction in Update; the store autosaves only for a player
        /// who joined.
        /// </summary>
        public void Close()
        {
            Gate.Close();
            IsClosing = true;
            DescriptionLayer.AllowToolTip = false;
            if(HasJoined)
                StoreLayer.AutoSave();
        }

        /// <summary>
        /// Returns the first collected ModuleMenuItem whose HitTest contains the Grabber's world
        /// position, or null if none does.
        /// </summary>
        ModuleMenuItem MouseOverModuleMenuItem()
        {
            Vector2 p = NodeTree.GetWorldPosition(Grabber);
            for (int i = 0; i < _moduleMenuItems.Count; i++)
            {
                if (_moduleMenuItems[i].HitTest(p))
                {
                    return _moduleMenuItems[i];
                }
            }
            return null;
        }
    }
}
