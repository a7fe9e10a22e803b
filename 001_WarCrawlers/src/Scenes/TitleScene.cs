/*
 * The title screen. It loads a node tree from content, collects the tree's menu items, and lets
 * the player move a wrapping selection with up and down. Enter opens the build zone, settings or
 * credits with a fade, or exits the game. LoadContent must run before Update or Draw, because it
 * sets the root, the item list, the first selection and the menu input mapping. Music starts and
 * stops only through PlayMusic and StopMusic, and DoResetScenes asks the next Update to reset the
 * game's scenes.
 */
using System.Collections.Generic;
using Bismuth.Framework.Audio;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Scenes;
using Bismuth.Framework.Sprites;
using Bismuth.Framework.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using WarCrawlers.Actors;
using WarCrawlers.Input;
using WarCrawlers.SceneTransitions;

namespace WarCrawlers.Scenes
{
    public class TitleScene : Scene
    {
        /// <summary>
        /// Filled by NodeTree.FindAll. The order of this list is the up and down navigation order.
        /// </summary>
        private List<MenuItem> _menuItems = new List<MenuItem>();
        /// <summary>
        /// Starts true so that input is ignored while Enter is still held from the previous screen.
        /// It is cleared on the first frame in which Enter is up.
        /// </summary>
        private bool _once = true;

        private ICue _music;
        private int _selectedIndex;
        private MenuItem _selectedMenuItem;
        private INode _root;
        
        public MenuInput MenuInput { get; set; }
        public MainGame Game { get; set; }
        public bool DoResetScenes { get; set; }

        public TitleScene(MainGame game)
        {
            Game = game;
        }

        /// <summary>
        /// Moves the IsSelected flag from the old item to the item at _selectedIndex. It does
        /// nothing when both are the same item.
        /// </summary>
        private void UpdateSelected()
        {
            if (_selectedMenuItem != _menuItems[_selectedIndex])
            {
                _selectedMenuItem.IsSelected = false;

                _selectedMenuItem = _menuItems[_selectedIndex];
                _selectedMenuItem.IsSelected = true;
            }
        }

        public override void LoadContent()
        {
            _root = Game.ContentManager.Load<INode>("Scenes/TitleScene");

            ActorTree.Initialize(_root);

            NodeTree.FindAll(_root, _menuItems);

            // There must be at least one menu item. The first item is selected, which matches a
            // _selectedIndex of 0, so the UpdateSelected call below changes nothing.
            _selectedMenuItem = _menuItems[0];
            _selectedMenuItem.IsSelected = true;
            UpdateSelected();

            var serializer = new XmlSerializer<MenuInput>();
            MenuInput = serializer.Load(FileHelper.CleanPath("Content\\Input\\MenuInput.xml"));
        }

        public override void Update(GameTime gameTime)
        {
            // The reset happens at the start of the next Update, not when the flag is set.
            if (DoResetScenes)
            {
                Game.ResetScenes();
                DoResetScenes = false;
            }

            // Nodes are updated first, and then their world values are recomputed.
            NodeTree.Update(_root, gameTime);

            NodeTree.UpdateWorldValues(_root);

            if (!MenuInput.Enter.IsPressed)
            {
                _once = false;
            }

            if (_once)
            {
                return;
            }

            if (MenuInput.Up.IsPressedOnce)
            {
                MainGame.SoundManager.GetCue("MenuUpDown").Play();
                // The selection wraps: moving up from the first item selects the last, so with 4
                // items index 0 becomes 3.
                _selectedIndex--;
                if (_selectedIndex < 0)
                {
                    _selectedIndex = _menuItems.Count - 1;
                }
            }

            if (MenuInput.Down.IsPressedOnce)
            {
                MainGame.SoundManager.GetCue("MenuUpDown").Play();
                _selectedIndex++;
                // Moving down from the last item wraps back to index 0.
                if (_selectedIndex > _menuItems.Count - 1)
                {
                    _selectedIndex = 0;
                }
            }

            if (MenuInput.Enter.IsPressedOnce)
            {
                // The action is chosen by the node's name, so an item with any other name does
                // nothing when Enter is pressed.
                if (_selectedMenuItem.Name == "StartGameMenuItem")
                {
                    MainGame.SoundManager.GetCue("MenuSelect").Play();
                    Game.SceneManager.ChangeScene("BuildZone", new FadeSceneTransition(Game));
                }
                else if (_selectedMenuItem.Name == "SettingsMenuItem")
                {
                    MainGame.SoundManager.GetCue("MenuSelect").Play();
                    Game.SceneManager.ChangeScene("GeneralSettingsScene", new FadeSceneTransition(Game));
                }
                else if (_selectedMenuItem.Name == "CreditsMenuItem")
                {
                    MainGame.SoundManager.GetCue("MenuSelect").Play();
                    Game.SceneManager.ChangeScene("CreditsScene", new FadeSceneTransition(Game));
                }
                else if (_selectedMenuItem.Name == "ExitGameMenuItem")
                {
                    Game.Exit();
                }
            }

            // Applies this frame's index change to the items' IsSelected flags.
            UpdateSelected();
        }

        public override void Draw(GameTime gameTime)
        {
            Game.GraphicsDevice.Clear(Color.Black);

            Game.SpriteBatch.Begin(SpriteSortMode.FrontToBack, null, null, null, null, null, Game.ResolutionManager.TransformMatrix);
            SpriteTree.Draw(_root, Game.XnaSpriteBatch);
            Game.SpriteBatch.DrawString(Game.Font, Game.Version, new Vector2(10.0f, 688.0f), Color.White);
            Game.SpriteBatch.End();
        }

        public void StopMusic()
        {
            if (_music != null)
            {
                _music.Stop();
            }
        }

        public void PlayMusic()
        {
            if (Game.Configuration.Audio.IsMusicEnabled)
            {
                // Does nothing when music is disabled. Returns early when the cue is already
                // playing, so repeated calls do not start a second track.
                if (_music != null && _music.IsPlaying)
                {
                    return;
                }

                _music = MainGame.SoundManager.GetCue("Crawlers");
                SetMusicVolume(60.0f);
                _music.Play();
            }
        }

        public void SetMusicVolume(float value)
        {
        }
    }
}
