/*
 * Runs the pre-battle build screen for four player slots. LoadContent builds the scene tree, the
 * pause menu, four crawlers and four BuildZone objects, pairing zone index i with crawler i, the
 * i-th Gate found in the scene, player input i and a team. Update freezes everything except the
 * pause menu while it is open; otherwise it advances particles, the intro animation, the scene
 * tree and each zone, then checks readiness. When every joined player is ready, all zones close,
 * and once every gate animation has completed, the crawlers are detached and play moves to the
 * WarZone scene with its music. Draw renders the scene, blurred when the pause menu is shown on
 * top.
 */
using System.Collections.Generic;
using Bismuth.Framework;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Scenes;
using Bismuth.Framework.Sprites;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WarCrawlers.Actors;
using WarCrawlers.Actors.Builder;
using WarCrawlers.Effects;
using WarCrawlers.Input;
using Bismuth.Framework.Animations;
using WarCrawlers.Particles;

namespace WarCrawlers.Scenes
{
    public class BuildZoneScene : Scene
    {
        /// <summary>
        /// One crawler per player slot; LoadContent fills all four, and the zone at the same index
        /// uses it.
        /// </summary>
        WarCrawler[] _crawlers = new WarCrawler[4];
        List<BuilderMenuItem> _menuItems = new List<BuilderMenuItem>();
        List<PlayerStart> _playerStarts = new List<PlayerStart>();
        List<Gate> _gates = new List<Gate>();
        BuildZone[] _buildZones = new BuildZone[4];
        Blur _blur;
        /// <summary>
        /// Recomputed on every unpaused Update: true only when at least one zone has joined and
        /// every joined zone is ready.
        /// </summary>
        public bool IsAllReady = true;
        /// <summary>
        /// Set on the first ready frame so the closing cue and the zone Close calls happen only
        /// once.
        /// </summary>
        bool _isClosing;
        Animation _inAnimation;
        /// <summary>
        /// Keeps the rasterizer state created by the last EnableScissorTest call so it can be
        /// disposed when a new one replaces it.
        /// </summary>
        RasterizerState _scissorState;

        public MainGame Game { get; private set; }
        public WarCrawler[] Crawlers { get { return _crawlers; } }
        public BuildZone[] BuildZones { get { return _buildZones; } }
        INode SceneNode { get; set; }
        public PauseMenu PauseMenu { get; set; }
        public ParticleSystemDictionary ParticleSystems { get; private set; }

        public BuildZoneScene(MainGame game)
        {
            Game = game;
            ParticleSystems = new ParticleSystemDictionary(game);
        }

        public override void LoadContent()
        {
            ParticleSystems.LoadForBuilder();

            _blur = new Blur(Game);
            _blur.LoadContent();

            PauseMenu = Game.ContentManager.Load<PauseMenu>("Scenes/PauseMenu", true);
            PauseMenu.Game = Game;
            // Game is assigned before Initialize so the menu's actors can reach it while they are
            // being initialized.
            ActorTree.Initialize(PauseMenu);

            SceneNode = Game.ContentManager.Load<INode>("Scenes/BuildZone", true);
            _inAnimation = Game.ContentManager.Load<Animation>("Animations/Builder/WeaponMenu#In", true);
            _inAnimation.Bind(SceneNode);
            // The animation is bound to the scene node and evaluated at time zero before it starts
            // playing.
            _inAnimation.Update(0);
            _inAnimation.Play();

            // These lists are filled from whatever nodes the loaded scene contains; the zone loop
            // below indexes _gates 0 to 3, so the scene must provide at least four Gate nodes.
            NodeTree.FindAll<BuilderMenuItem>(SceneNode, _menuItems);
            NodeTree.FindAll<PlayerStart>(SceneNode, _playerStarts);
            NodeTree.FindAll<Gate>(SceneNode, _gates);

            foreach (Gate gate in _gates)
            {
                gate.LoadContent(Game.ContentManager);
            }

            // Every node gets its Game reference before actors are initialized, because Initialize
            // implementations such as the weapon menu items read Game.Weapons.
            GameReferenceTree.SetGame(SceneNode, Game);
            ActorTree.Initialize(SceneNode);

            _crawlers[0] = Game.ContentManager.Load<WarCrawler>("Composites/WarCrawler", true);
            _crawlers[1] = Game.ContentManager.Load<WarCrawler>("Composites/WarCrawler", true);
            _crawlers[2] = Game.ContentManager.Load<WarCrawler>("Composites/WarCrawler", true);
            _crawlers[3] = Game.ContentManager.Load<WarCrawler>("Composites/WarCrawler", true);

            for (int i = 0; i < 4; i++)
            {
                // Each crawler starts at the origin, hidden, and belongs to the war zone scene
                // even though it is built here.
                _crawlers[i].Body.Position = Vector2.Zero;
                _crawlers[i].Position = Vector2.Zero;
                _crawlers[i].Scene = Game.WarZoneScene;
                NodeTree.UpdateWorldValues(_crawlers[i]);
                ActorTree.Initialize(_crawlers[i]);
                _crawlers[i].IsVisible = false;
            }

            // Crawler 0 keeps the original WarCrawler01 and Debris01 textures; crawlers 1 to 3
            // have those swapped for their numbered variants, so each player's crawler and debris
            // look different.
            Texture2D texture = Game.ContentManager.Load<Texture2D>("Textures/WarCrawler01");

            TextureHelper.ReplaceTexture(
                _crawlers[1],
                texture,
                Game.ContentManager.Load<Texture2D>("Textures/WarCrawler02"));

            TextureHelper.ReplaceTexture(
                _crawlers[2],
                texture,
                Game.ContentManager.Load<Texture2D>("Textures/WarCrawler03"));

            TextureHelper.ReplaceTexture(
                _crawlers[3],
                texture,
                Game.ContentManager.Load<Texture2D>("Textures/WarCrawler04"));

            texture = Game.ContentManager.Load<Texture2D>("Textures/Debris01");

            TextureHelper.ReplaceTexture(
                _crawlers[1].Debris,
                texture,
                Game.ContentManager.Load<Texture2D>("Textures/Debris02"));

            TextureHelper.ReplaceTexture(
                _crawlers[2].Debris,
                texture,
                Game.ContentManager.Load<Texture2D>("Textures/Debris03"));

            TextureHelper.ReplaceTexture(
                _crawlers[3].Debris,
                texture,
                Game.ContentManager.Load<Texture2D>("Textures/Debris04"));

            for (int i = 0; i < 4; i++)
            {
                _buildZones[i] = new BuildZone();
                _buildZones[i].Game = Game;
                _buildZones[i].SceneNode = SceneNode;
                // Zone i uses player input i, crawler i and gate i; the crawler is parented under
                // the gate's PlayerStart until the scene change removes it.
                _buildZones[i].PlayerInput = PlayerInputConfiguration.Players[i];
                _buildZones[i].Crawler = _crawlers[i];
                _buildZones[i].IsVisible = false;
                _buildZones[i].Gate = _gates[i];
                _buildZones[i].Gate.PlayerStart.Children.Add(_crawlers[i]);
                _buildZones[i].Initialize();
                // Offsetting by one skips Team.None, so zone 0 becomes Team.A, zone 1 Team.B, zone
                // 2 Team.C and zone 3 Team.D.
                _buildZones[i].TeamMenuItem.Team = (Team)(i + 1);
            }

            // All four zones share a 455 by 360 box at the origin, shifted right by 825 and/or
            // down by 360, so they occupy the four corners of a 1280 by 720 area; for example,
            // zone 3 starts at (825, 360).
            _buildZones[0].Bounds = new BoundingBox2(
                0, 0, 455, 360);

            _buildZones[1].Bounds = new BoundingBox2(
                0, 0, 455, 360) + new Vector2(825, 0);

            _buildZones[2].Bounds = new BoundingBox2(
                0, 0, 455, 360) + new Vector2(0, 360);

            _buildZones[3].Bounds = new BoundingBox2(
                0, 0, 455, 360) + new Vector2(825, 360);

            NodeTree.UpdateWorldValues(SceneNode);
        }

        public override void Update(GameTime gameTime)
        {
            // The Quit input toggles the pause menu even while it is open, so the same button both
            // opens and closes it.
            if (PauseMenu.SceneInput.Quit.IsPressedOnce)
                PauseMenu.ToggleOpen();

            // While paused, only the pause menu updates, and the early return also skips the
            // readiness check, so the game cannot proceed to the war zone.
            if (PauseMenu.IsOpen)
            {
                NodeTree.Update(PauseMenu, gameTime);
                NodeTree.UpdateWorldValues(PauseMenu);
                return;
            }

            ParticleSystems.Update(gameTime);

            _inAnimation.Update(gameTime);

            // World values are refreshed before each tree update so nodes work with their current
            // transforms.
            NodeTree.UpdateWorldValues(SceneNode);
            NodeTree.Update(SceneNode, gameTime);

            for (int i = 0; i < _buildZones.Length; i++)
            {
                NodeTree.UpdateWorldValues(_buildZones[i]);
                NodeTree.Update(_buildZones[i], gameTime);
            }

            IsAllReady = true;

            bool anyPlayerJoined = false;

            // Zones that never joined are ignored. For example, if zones 0 and 2 have joined and
            // only zone 0 is ready, IsAllReady becomes false; once zone 2 is ready, it becomes
            // true.
            for (int i = 0; i < _buildZones.Length; i++)
            {
                if (_buildZones[i].HasJoined)
                    anyPlayerJoined = true;

                if (_buildZones[i].HasJoined && !_buildZones[i].ReadyMenuItem.IsReady)
                    IsAllReady = false;
            }

            // With no one joined, the loop would leave IsAllReady true, so it is cleared here to
            // keep an empty lobby from starting a match.
            if (!anyPlayerJoined)
                IsAllReady = false;

            if (IsAllReady)
            {
                if (_isClosing == false)
                {
                    MainGame.SoundManager.GetCue("DoorClose").Play();

                    for (int i = 0; i < 4; i++)
                    {
                        _buildZones[i].Close();
                    }

                    _isClosing = true;
                }
                else
                {
                    // Each later frame checks whether every gate's OpenAnimation has reached
                    // Completed; the switch waits until all four have finished.
                    bool areGatesClosed = true;
                    for (int i = 0; i < 4; i++)
                    {
                        if (_buildZones[i].Gate.OpenAnimation.State != AnimationState.Completed)
                        {
                            areGatesClosed = false;
                        }
                    }

                    if (areGatesClosed)
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            // Crawlers are detached from the gate PlayerStart nodes before the war
                            // zone takes them over.
                            _buildZones[i].Gate.PlayerStart.Children.Remove(_buildZones[i].Crawler);
                        }

                        Game.SceneManager.ChangeScene("WarZone", new WarCrawlers.SceneTransitions.FadeSceneTransition(Game));
                        Game.WarZoneScene.Start();

                        Game.TitleScene.StopMusic();
                        Game.WarZoneScene.PlayMusic();
                    }
                }
            }
        }

        public override void Draw(GameTime gameTime)
        {
            Game.GraphicsDevice.Clear(Color.Black);

            Matrix transformMatrix = Game.ResolutionManager.TransformMatrix;
            // When paused, the scene is drawn through the blur, with its transform combined into
            // the resolution transform.
            if (PauseMenu.IsOpen)
            {
                transformMatrix *= _blur.TransformMatrix;
                _blur.Begin();
            }

            Game.XnaSpriteBatch.Begin(SpriteSortMode.Immediate, null, null, null, null, null, transformMatrix);

            // In Immediate mode, the sprite batch applies its states at Begin, so setting the
            // rasterizer state afterward replaces the one it chose for the draws that follow.
            EnableScissorTest();

            NodeTree.UpdateWorldValues(SceneNode);
            SpriteTree.Draw(SceneNode, Game.XnaSpriteBatch);

            for (int i = 0; i < 4; i++)
            {
                NodeTree.UpdateWorldValues(_buildZones[i]);
                SpriteTree.Draw(_buildZones[i], Game.XnaSpriteBatch);
            }

            ParticleSystems.Draw(Game.XnaSpriteBatch);

            Game.XnaSpriteBatch.End();
            if (PauseMenu.IsOpen)
                _blur.End();

            // The pause menu is drawn afterward, outside the blur, using only the resolution
            // transform, so it sits sharp on top of the blurred scene.
            if (PauseMenu.IsOpen)
            {
                Game.SpriteBatch.Begin(SpriteSortMode.Immediate, null, null, null, null, null, Game.ResolutionManager.TransformMatrix);
                SpriteTree.Draw(PauseMenu, Game.XnaSpriteBatch);
                Game.SpriteBatch.End();
            }
        }

        /// <summary>
        /// Copies the device's current rasterizer settings into a new state with scissor testing
        /// turned on, and binds it. A new state is created on every Draw, and the previous one is
        /// disposed once it is no longer bound.
        /// </summary>
        void EnableScissorTest()
        {
            RasterizerState oldState = Game.SpriteBatch.GraphicsDevice.RasterizerState;
            GraphicsDevice device = Game.SpriteBatch.GraphicsDevice;

            RasterizerState newState = new RasterizerState();
            newState.CullMode = oldState.CullMode;
            newState.DepthBias = oldState.DepthBias;
            newState.FillMode = oldState.FillMode;
            newState.MultiSampleAntiAlias = oldState.MultiSampleAntiAlias;
            newState.Name = oldState.Name;
            newState.ScissorTestEnable = true;
            newState.SlopeScaleDepthBias = oldState.SlopeScaleDepthBias;
            newState.Tag = oldState.Tag;

            device.RasterizerState = newState;

            if (_scissorState != null)
                _scissorState.Dispose();
            _scissorState = newState;
        }
    }
}
