/*
 * Pause overlay that collects its MenuItem children and tracks one selected entry by index.
 * Initialize picks the first item and loads scene and menu input bindings from XML. Update moves
 * the selection up or down with wraparound and acts on Enter according to the selected item's
 * Name: resume closes the menu, main menu stops the war zone music and fades to the title scene,
 * and exit quits the game. Update does not check IsOpen itself.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Sprites;
using Bismuth.Framework.Xml;
using WarCrawlers.Actors;
using WarCrawlers.Input;
using WarCrawlers.SceneTransitions;

namespace WarCrawlers.Scenes
{
    public class PauseMenu : Actor
    {
        public bool IsOpen { get; set; }
        public SceneInput SceneInput { get; set; }
        public MenuInput MenuInput { get; set; }
        public MainGame Game { get; set; }

        private List<MenuItem> _menuItems = new List<MenuItem>();
        private int _selectedIndex = 0;
        private MenuItem _selectedMenuItem;

        /// <summary>
        /// Changes the items' selection flags only when the index points at a different item; it
        /// needs _selectedMenuItem set by Initialize.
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

        public override void Initialize()
        {
            // The order found here is the up and down order. At least one MenuItem child is
            // needed, because indexing [0] on an empty list throws.
            NodeTree.FindAll<MenuItem>(this, _menuItems);
            _selectedMenuItem = _menuItems[0];
            _selectedMenuItem.IsSelected = true;

            Sprite background = NodeTree.Find<Sprite>(this, "Background");
            background.Texture = TextureHelper.WhitePixel;

            XmlSerializer<SceneInput> sceneInputLoader = new XmlSerializer<SceneInput>();
            this.SceneInput = sceneInputLoader.Load(FileHelper.CleanPath("Content\\Input\\SceneInput.xml"));
            XmlSerializer<MenuInput> menuInputLoader = new XmlSerializer<MenuInput>();
            this.MenuInput = menuInputLoader.Load(FileHelper.CleanPath("Content\\Input\\MenuInput.xml"));
        }

        /// <summary>
        /// Each open or close returns the highlight to the first item.
        /// </summary>
        public void ToggleOpen()
        {
            MainGame.SoundManager.GetCue("MenuSelect").Play();
            this.IsOpen = !this.IsOpen;
            _selectedIndex = 0;
            this.UpdateSelected();
        }

        public override void Update(GameTime gameTime)
        {
            if (this.MenuInput.Up.IsPressedOnce)
            {
                MainGame.SoundManager.GetCue("MenuUpDown").Play();
                // Wraps around: with 3 items, pressing Up at index 0 moves to index 2, and Down at
                // index 2 moves back to 0.
                _selectedIndex--;
                if (_selectedIndex < 0)
                {
                    _selectedIndex = _menuItems.Count - 1;
                }
            }
            if (this.MenuInput.Down.IsPressedOnce)
            {
                MainGame.SoundManager.GetCue("MenuUpDown").Play();
                _selectedIndex++;
                if (_selectedIndex > _menuItems.Count - 1)
                {
                    _selectedIndex = 0;
                }
            }
            // Enter is ignored in any frame where Quit also reports a single press.
            if (this.MenuInput.Enter.IsPressedOnce && !this.SceneInput.Quit.IsPressedOnce)
            {
                if (_selectedMenuItem.Name == "ResumeMenuItem")
                {
                    MainGame.SoundManager.GetCue("MenuSelect").Play();
                    this.IsOpen = false;
                }
                else if (_selectedMenuItem.Name == "MainMenuMenuItem")
                {
                    MainGame.SoundManager.GetCue("MenuSelect").Play();
                    this.Game.WarZoneScene.StopMusic();
                    this.Game.TitleScene.DoResetScenes = true;
                    this.Game.TitleScene.PlayMusic();
                    this.Game.SceneManager.ChangeScene("TitleScene", new FadeSceneTransition(this.Game));
                }
                else if (_selectedMenuItem.Name == "ExitGameMenuItem")
                {
                    this.Game.Exit();
                }
            }
            // Runs after the Enter check, so Enter acts on the item selected before this frame's
            // Up or Down press.
            this.UpdateSelected();

        }
    }
}
