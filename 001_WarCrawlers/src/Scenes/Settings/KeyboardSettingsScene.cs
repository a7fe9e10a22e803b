/*
 * A settings screen for rebinding the keyboard keys of four players, with one KeyMenu column per
 * player. Load fills the columns from PlayerInputConfiguration.Players. Choosing Back in the
 * bottom menu writes the columns into those inputs, saves them and returns to the general settings
 * scene. Clicking a key item starts a capture mode: Update skips normal menu handling until a key
 * is pressed or Back is used. Clear and Default first open a confirmation box, and the actual
 * change happens in Accept or BottomMenuAccept.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using WarCrawlers.Input;
using WarCrawlers.Scenes.Settings.Menus;
using WarCrawlers.SceneTransitions;

namespace WarCrawlers.Scenes.Settings
{
    public class KeyboardSettingsScene : SettingsScene
    {
        /// <summary>
        /// Set in Load from PlayerInputConfiguration.Players and indexed by player 0 to 3. Save and
        /// Default change these entries.
        /// </summary>
        private PlayerInput[] _playerInputs;
        private bool _waitForKey;
        /// <summary>
        /// While in capture mode, this becomes true only after a frame with no key held. This keeps
        /// the key still held from the click from being captured.
        /// </summary>
        private bool _once;

        public KeyboardSettingsScene(MainGame game)
            : base(game)
        {
            Menus = new ISettingsMenu[4];
            for (int i = 0; i < 4; i++)
            {
                // Columns are 280 pixels apart, starting at x 120, so players 1 to 4 sit at x 120,
                // 400, 680 and 960, all at y 160.
                Menus[i] = new KeyMenu(i + 1, new Vector2(120 + i * 280, 160));
            }

            MenuItemIndex = 1;

            BottomMenu = new[] { "Back", "Default" };
        }

        public override void Load()
        {
            _playerInputs = PlayerInputConfiguration.Players;

            for (int i = 0; i < 4; i++)
            {
                ((KeyMenu)Menus[i]).Load(_playerInputs[i]);
            }
        }

        public override void Save()
        {
            // Any exception while copying or saving is only written to the console, so
            // BottomMenuClick still calls Back afterwards.
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    ((KeyMenu)Menus[i]).Save(_playerInputs[i]);
                }

                PlayerInputConfiguration.Players = _playerInputs;
                PlayerInputConfiguration.Save();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public override void Click(ISettingsMenuItem menuItem)
        {
            if (menuItem is KeyMenuItem)
            {
                _once = false;
                _waitForKey = true;
                return;
            }

            if (menuItem.Text == "Clear")
            {
                // MenuIndex is zero-based, so the prompt names player MenuIndex + 1. The column is
                // cleared in Accept.
                OpenMessageBox(string.Format("Are you sure you want to clear 'Player {0}' key bindings?", MenuIndex + 1));
            }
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
            if (menuItem.Text == "Clear")
            {
                ((KeyMenu)Menus[MenuIndex]).Clear();
            }
        }

        public override void BottomMenuClick(string text)
        {
            if (text == "Default")
            {
                OpenMessageBox("Are you sure you want to set all key bindings to default?");
            }

            if (text == "Back")
            {
                Save();
                Back();
            }
        }

        public override void BottomMenuEnter()
        {
            // Columns 0 and 1 lead to Back (index 0), and columns 2 and 3 lead to Default (index
            // 1).
            BottomMenuIndex = MenuIndex < 2 ? 0 : 1;
        }

        public override void BottomMenuLeave()
        {
            // Moving up from Back lands on column 1, and from Default on column 2, the inner
            // column next to each button.
            MenuIndex = BottomMenuIndex == 0 ? 1 : 2;
        }

        public override void BottomMenuAccept(string text)
        {
            if (text == "Default")
            {
                // Only the seven bindings below are copied from the defaults into the existing
                // entries, and each column is then reloaded. Nothing is saved to storage until
                // Save runs.
                var defaults = PlayerInputConfiguration.CreateDefault();

                for (int i = 0; i < 4; i++)
                {
                    _playerInputs[i].Up = defaults[i].Up;
                    _playerInputs[i].Down = defaults[i].Down;
                    _playerInputs[i].Left = defaults[i].Left;
                    _playerInputs[i].Right = defaults[i].Right;

                    _playerInputs[i].RotateLeft = defaults[i].RotateLeft;
                    _playerInputs[i].RotateRight = defaults[i].RotateRight;
                    _playerInputs[i].Action = defaults[i].Action;

                    ((KeyMenu)Menus[i]).Load(_playerInputs[i]);
                }
            }
        }

        public override void Back()
        {
            Game.SceneManager.ChangeScene("GeneralSettingsScene");
        }

        public override void Update(GameTime gameTime)
        {
            if (_waitForKey)
            {
                // Back ends capture mode and leaves the binding unchanged.
                if (MenuInput.Back.IsPressedOnce)
                {
                    _waitForKey = false;
                    return;
                }

                var keyboardState = Keyboard.GetState();
                var keys = keyboardState.GetPressedKeys();

                if (keys.Length > 0)
                {
                    // When several keys are down, the first key in GetPressedKeys becomes the
                    // binding.
                    if (_once)
                    {
                        ((KeyMenuItem)Menus[MenuIndex][MenuItemIndex]).Key = keys[0];
                        _waitForKey = false;
                    }
                }
                else
                {
                    _once = true;
                }
            }
            else
            {
                // Normal menu navigation runs only outside capture mode.
                base.Update(gameTime);
            }
        }

        public override void Draw()
        {
            if (_waitForKey)
            {
                var text = "Press KEY...";
                var size = Game.Font.MeasureString(text);

                DrawBox(size + new Vector2(60, 60));

                // Centres the prompt in a 1280x720 area. For example, text measuring 200x40 is
                // drawn at (540, 340).
                var position = (new Vector2(1280, 720) - size) * 0.5f;

                Game.SpriteBatch.DrawString(Game.Font, text, position, Color.White);
            }
        }
    }
}
