/*
 * Settings scene with a single menu for resolution, full screen, music and links to the keyboard
 * and controller scenes. It remembers the last applied resolution and full-screen state, so
 * ApplyResolution only touches the display when the menu differs from them. Full-screen and music
 * changes apply on every click or left/right press. A resolution choice applies only on a click or
 * when the selection leaves that item. Back saves both configuration objects and flags the title
 * scene to reset scenes. Default, once confirmed, replaces both objects with defaults and
 * reapplies them.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Bismuth.Framework.Scenes;
using Bismuth.Framework.Xml;
using Bismuth.Framework.Content;
using Bismuth.Framework.Primitives;
using Bismuth.Framework.Animations;
using Bismuth.Framework.Sprites;
using Bismuth.Framework.Physics;
using Bismuth.Framework.Composite;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using WarCrawlers.Settings;
using WarCrawlers.Input;
using WarCrawlers.Actors;
using WarCrawlers.Scenes.Settings.Menus;
using WarCrawlers.SceneTransitions;

namespace WarCrawlers.Scenes.Settings
{
    public class GeneralSettingsScene : SettingsScene
    {
        public GeneralSettingsScene(MainGame game)
            : base(game)
        {
            // Holds exactly one GeneralMenu, which the Menu property reads back from index 0.
            this.Menus = new GeneralMenu[] 
            {
                new GeneralMenu(new Vector2(524, 160))
            };
            this.BottomMenu = new string[] { "Back", "Default" };
            this.MenuItemIndex = 1;
        }
        /// <summary>
        /// Last display state actually applied; Load sets them, and ApplyResolution compares the
        /// menu against them.
        /// </summary>
        private Resolution _currentResolution;
        private bool _currentIsFullScreen;

        public GeneralMenu Menu
        {
            get { return (GeneralMenu)this.Menus[0]; }
        }
        private void ApplyResolution()
        {
            // Example: cycling from one resolution to another and back before leaving the item
            // makes Equals true, so nothing is reapplied.
            if (!_currentResolution.Equals(Menu.Resolution.Current) ||
                _currentIsFullScreen != Menu.FullScreen.Value)
            {
                Resolution resolution = Menu.Resolution.Create(this.Game);
                // The mouse cursor is hidden in full screen and shown in windowed mode.
                this.Game.IsMouseVisible = !Menu.FullScreen.Value;
                this.Game.ResolutionManager.SetDisplayResolution(resolution.Width, resolution.Height, Menu.FullScreen.Value);
                this.Game.ResolutionManager.ApplyChanges();
                // Recorded after the change so later calls with the same menu values do nothing.
                _currentResolution = Menu.Resolution.Current;
                _currentIsFullScreen = Menu.FullScreen.Value;
            }
        }
        private void ApplyMusic()
        {
            if (Menu.PlayMusic.Value)
            {
                // Turning music on also sets the configuration's music flag before playing the
                // title music.
                this.Game.Configuration.Audio.IsMusicEnabled = true;
                this.Game.TitleScene.PlayMusic();
            }
            else
            {
                this.Game.TitleScene.StopMusic();
            }
        }

        public override void Load()
        {
            this.Menu.Load(this.Game);
            // Taken after Menu.Load so the first comparison treats the loaded values as already
            // applied.
            _currentResolution = Menu.Resolution.Current;
            _currentIsFullScreen = Menu.FullScreen.Value;
        }
        public override void Save()
        {
            try
            {
                // Exceptions from writing or persisting are caught and printed to the console, so
                // Back still navigates.
                this.Menu.Save(this.Game);
                Configuration.Save(this.Game.Configuration);
                GameConfiguration.Save(this.Game.Game);
                this.Game.TitleScene.DoResetScenes = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public override void Click(ISettingsMenuItem menuItem)
        {
            // The keyboard and controller items reset and load the target scene before switching,
            // then return so no Next is applied.
            if (menuItem == Menu.KeyboardSettings)
            {
                this.Game.KeyboardSettingsScene.Reset();
                this.Game.KeyboardSettingsScene.Load();
                this.Game.SceneManager.ChangeScene("KeyboardSettingsScene");
                return;
            }
            if (menuItem == Menu.ControllerSettings)
            {
                this.Game.ControllerSettingsScene.Reset();
                this.Game.ControllerSettingsScene.Load();
                this.Game.SceneManager.ChangeScene("ControllerSettingsScene");
                return;
            }
            if (menuItem == Menu.Resolution)
            {
                // A resolution click applies the value already chosen with left and right instead
                // of cycling it.
                this.ApplyResolution();
            }
            else if (menuItem == Menu.FullScreen)
            {
                menuItem.Next();
                this.ApplyResolution();
            }
            else if (menuItem == Menu.PlayMusic)
            {
                menuItem.Next();
                this.ApplyMusic();
            }
            else
            {
                menuItem.Next();
            }
        }
        public override void ClickLeft(ISettingsMenuItem menuItem)
        {
            // Prev runs before the check so the apply step sees the new value; resolution cycling
            // only changes the menu here.
            menuItem.Prev();
            if (menuItem == Menu.FullScreen)
            {
                this.ApplyResolution();
            }
            else if (menuItem == Menu.PlayMusic)
            {
                this.ApplyMusic();
            }
        }
        public override void ClickRight(ISettingsMenuItem menuItem)
        {
            menuItem.Next();
            if (menuItem == Menu.FullScreen)
            {
                this.ApplyResolution();
            }
            else if (menuItem == Menu.PlayMusic)
            {
                this.ApplyMusic();
            }
        }
        public override void Enter(ISettingsMenuItem menuItem)
        {
        }
        public override void Leave(ISettingsMenuItem menuItem)
        {
            if (menuItem == Menu.Resolution)
            {
                this.ApplyResolution();
            }
        }
        public override void Accept(ISettingsMenuItem menuItem)
        {
        }

        public override void BottomMenuClick(string text)
        {
            if (text == "Default")
            {
                this.OpenMessageBox("Are you sure you want to reset the settings?");
            }
            if (text == "Back")
            {
                this.Save();
                this.Back();
            }
        }

        public override void BottomMenuEnter()
        {
            // Entering the bottom menu always selects Back.
            this.BottomMenuIndex = 0;

        }
        public override void BottomMenuLeave()
        {
        }
        public override void BottomMenuAccept(string text)
        {
            if (text == "Default")
            {
                // Whole configuration objects are replaced, the menu is reloaded from them, and
                // then they are applied because the menu now differs from the remembered state.
                // Nothing is persisted until Back saves.
                this.Game.Configuration = Configuration.CreateDefault();
                this.Game.Game = GameConfiguration.CreateDefault();
                this.Menu.Load(this.Game);
                this.ApplyResolution();
                this.ApplyMusic();
            }

        }

        public override void Back()
        {
            this.Game.SceneManager.ChangeScene("TitleScene", new FadeSceneTransition(this.Game));
        }
    }
}
