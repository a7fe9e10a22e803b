/*
 * Keyboard binding menu for one player with 15 fixed rows: a header, six movement and rotation
 * keys, six action keys K1 to K6, a blank spacer and a Clear action. Load puts the first key of
 * each binding into its row, or Keys.None when there is none. Save writes single-key arrays back,
 * or null for None, and packs the action keys into one array. KeyItem, Load, Save and Clear all
 * rely on these fixed row indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Bismuth.Framework.Xml;
using Bismuth.Framework.Primitives;
using Microsoft.Xna.Framework.Input;
using WarCrawlers.Input;

namespace WarCrawlers.Scenes.Settings.Menus
{
    public class KeyMenu : ISettingsMenu
    {
        public KeyMenu(int playerIndex, Vector2 position)
        {
            this.Position = position;

            _menuItems[0] = new HeaderMenuItem("Player " + playerIndex);
            _menuItems[1] = new KeyMenuItem("Up");
            _menuItems[2] = new KeyMenuItem("Down");
            _menuItems[3] = new KeyMenuItem("Left");
            _menuItems[4] = new KeyMenuItem("Right");
            _menuItems[5] = new KeyMenuItem("Rotate Left");
            _menuItems[6] = new KeyMenuItem("Rotate Right");
            for (int i = 0; i < 6; i++)
            {
                // Rows 7 to 12 hold the action keys K1 to K6.
                _menuItems[i + 7] = new KeyMenuItem("K" + (i + 1));
            }
            // Blank spacer row; the indexer returns null for index 13.
            _menuItems[13] = null;
            _menuItems[14] = new ActionMenuItem("Clear");
        }
        /// <summary>
        /// The field initializer runs before the constructor body, so the array exists when the
        /// constructor fills it.
        /// </summary>
        private ISettingsMenuItem[] _menuItems = new ISettingsMenuItem[15];

        public ISettingsMenuItem this[int index]
        {
            get { return _menuItems[index]; }
        }
        public int Count
        {
            get { return _menuItems.Length; }
        }
        public Vector2 Position { get; private set; }
        /// <summary>
        /// Only rows 1 to 12 are key items; casting row 0 or 14 throws.
        /// </summary>
        private KeyMenuItem KeyItem(int index)
        {
            return (KeyMenuItem)_menuItems[index];
        }

        public void Load(PlayerInput playerInput)
        {
            KeyItem(1).Key = this.LoadKeyOrDefault(playerInput.Up);
            KeyItem(2).Key = this.LoadKeyOrDefault(playerInput.Down);
            KeyItem(3).Key = this.LoadKeyOrDefault(playerInput.Left);
            KeyItem(4).Key = this.LoadKeyOrDefault(playerInput.Right);
            KeyItem(5).Key = this.LoadKeyOrDefault(playerInput.RotateLeft);
            KeyItem(6).Key = this.LoadKeyOrDefault(playerInput.RotateRight);
            for (int i = 0; i < 6; i++)
            {
                // Action key i comes from Action.Keyboard[i]: an array of length 2 fills K1 and
                // K2, and K3 to K6 become None.
                KeyItem(i + 7).Key = this.LoadKeyOrDefault(playerInput.Action, i);
            }
        }
        private Keys LoadKeyOrDefault(ActionInput action, int index = 0)
        {
            // A null array, or one too short for the index, yields Keys.None.
            if (action.Keyboard != null && action.Keyboard.Length > index)
            {
                return action.Keyboard[index];
            }
            return Keys.None;
        }
        public void Save(PlayerInput playerInput)
        {
            playerInput.Up.Keyboard = SaveKeyOrDefault(this.KeyItem(1).Key);
            playerInput.Down.Keyboard = SaveKeyOrDefault(this.KeyItem(2).Key);
            playerInput.Left.Keyboard = SaveKeyOrDefault(this.KeyItem(3).Key);
            playerInput.Right.Keyboard = SaveKeyOrDefault(this.KeyItem(4).Key);
            playerInput.RotateLeft.Keyboard = SaveKeyOrDefault(this.KeyItem(5).Key);
            playerInput.RotateRight.Keyboard = SaveKeyOrDefault(this.KeyItem(6).Key);
            // None rows are skipped, so K1 = None and K2 = A saves [A], and the next Load shows A
            // in K1.
            var action = new List<Keys>();
            for (int i = 0; i < 6; i++)
            {
                Keys key = this.KeyItem(i + 7).Key;
                if (key != Keys.None)
                {
                    action.Add(key);
                }
            }
            if (action.Count > 0)
            {
                playerInput.Action.Keyboard = action.ToArray();
            }
            else
            {
                // No action keys stores null rather than an empty array, the same as
                // SaveKeyOrDefault does for a single key.
                playerInput.Action.Keyboard = null;
            }
        }
        private Keys[] SaveKeyOrDefault(Keys key)
        {
            if (key != Keys.None)
            {
                return new Keys[] { key };
            }
            return null;
        }
        public void Clear()
        {
            // Clears rows 1 to 12 only, leaving the header, spacer and Clear rows alone; the
            // change is kept only when Save runs.
            for (int i = 1; i < 13; i++)
            {
                this.KeyItem(i).Key = Keys.None;
            }
        }

    }

}
