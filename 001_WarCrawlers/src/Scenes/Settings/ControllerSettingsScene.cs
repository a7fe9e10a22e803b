/*
 * Settings scene with one controller menu per player, four side by side, for choosing which
 * thumbstick moves and which rotates. Load binds the menus to the PlayerInputConfiguration.Players
 * array, and Save writes the menus back into it and persists it. Back saves and then returns to
 * the general settings scene. Default first asks for confirmation, and on acceptance resets only
 * the thumbstick choices, which are not persisted until Back saves.
 */
using System;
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

namespace WarCrawlers.Scenes.Settings
{
    public class ControllerSettingsScene : SettingsScene
    {
        public ControllerSettingsScene(MainGame game)
            :base(game)
        {
            this.Menus = new ISettingsMenu[4];
            for (int i = 0; i < 4; i++)
            {
                // Menus start at x = 120 and sit 280 apart, so player 1 is at 120 and player 4 at
                // 960.
                this.Menus[i] = new ControllerMenu(i + 1, new Vector2(120 + (i * 280), 160));
            }
            this.MenuItemIndex = 1;
            this.BottomMenu = new string[] { "Back", "Default" };
        }
        private PlayerInput[] _playerInputs;

        public override void Load()
        {
            // The array itself is shared rather than copied, so edits through _playerInputs change
            // PlayerInputConfiguration.Players. Load must run before Save or BottomMenuAccept, and
            // the array needs at least four entries.
            _playerInputs = PlayerInputConfiguration.Players;
            for (int i = 0; i < 4; i++)
            {
                ((ControllerMenu)this.Menus[i]).Load(_playerInputs[i]);
            }
        }
        public override void Save()
        {
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    ((ControllerMenu)this.Menus[i]).Save(_playerInputs[i]);
                }
                PlayerInputConfiguration.Players = _playerInputs;
                // Any exception from the menus or from persisting is caught and printed to the
                // console, so Back still leaves the scene.
                PlayerInputConfiguration.Save();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public override void Click(ISettingsMenuItem menuItem)
        {
            // Only a click changes a value here; it cycles the item to its next option, and left
            // and right do nothing.
            menuItem.Next();
        }
        public override void ClickLeft(ISettingsMenuItem menuItem)
        {
        }
        public override void ClickRight(ISettingsMenuItem menuItem)
        {
        }
        public override void Enter(ISettingsMenuItem menuItem)
        {
        }
        public override void Leave(ISettingsMenuItem menuItem)
        {
        }
        public override void Accept(ISettingsMenuItem menuItem)
        {
        }

        public override void BottomMenuClick(string text)
        {
            if (text == "Default")
            {
                this.OpenMessageBox("Are you sure you want to reset controller settings?");
            }
            if (text == "Back")
            {
                this.Save();
                this.Back();
            }
        }

        public override void BottomMenuEnter()
        {
            // Moving down from menus 0 or 1 lands on Back; moving down from menus 2 or 3 lands on
            // Default.
            this.BottomMenuIndex = (this.MenuIndex < 2) ? 0 : 1;

        }
        public override void BottomMenuLeave()
        {
            // Going back up from Back returns to menu 1, and from Default to menu 2.
            this.MenuIndex = (this.BottomMenuIndex == 0) ? 1 : 2;
        }
        public override void BottomMenuAccept(string text)
        {
            if (text == "Default")
            {
                // Only the thumbstick fields are copied from a fresh default set into the existing
                // objects, so keyboard bindings stay as they are; the menus are then reloaded to
                // show the change.
                PlayerInput[] inputs = PlayerInputConfiguration.CreateDefault();
                for (int i = 0; i < 4; i++)
                {
                    _playerInputs[i].MovementThumbStick = inputs[i].MovementThumbStick;
                    _playerInputs[i].RotationThumbStick = inputs[i].RotationThumbStick;
                    ((ControllerMenu)this.Menus[i]).Load(_playerInputs[i]);
                }
            }
        }



        public override void Back()
        {
            this.Game.SceneManager.ChangeScene("GeneralSettingsScene");
        }



    }
}
