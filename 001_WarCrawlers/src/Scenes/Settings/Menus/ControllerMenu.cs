/*
 * Five-row settings menu for one player's controller: two headers, an empty row and two
 * thumb-stick pickers. Load copies the player's movement and rotation thumb-stick choices into the
 * pickers, and Save writes them back.
 */
namespace WarCrawlers.Scenes.Settings.Menus
{
    using Bismuth.Framework;
    using Bismuth.Framework.Input;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;

    using WarCrawlers.Input;

    public class ControllerMenu : ISettingsMenu
    {
        /// <summary>
        /// The row order is fixed: Load and Save reach rows 3 and 4 through ThumbStickItem, and row
        /// 1 is null. Count includes the null row, so the indexer can return null.
        /// </summary>
        private ISettingsMenuItem[] _menuItems = new ISettingsMenuItem[5];

        public ControllerMenu(int playerIndex, Vector2 position)
        {
            this.Position = position;

            _menuItems[0] = new HeaderMenuItem("Player " + playerIndex);
            _menuItems[1] = null;
            _menuItems[2] = new HeaderMenuItem("Thumb Sticks");
            _menuItems[3] = new ThumbStickMenuItem("Movement");
            _menuItems[4] = new ThumbStickMenuItem("Rotation");
        }

        public ISettingsMenuItem this[int index]
        {
            get { return _menuItems[index]; }
        }

        public int Count
        {
            get { return _menuItems.Length; }
        }

        public Vector2 Position { get; private set; }

        private ThumbStickMenuItem ThumbStickItem(int index)
        {
            // The direct cast throws InvalidCastException if the row at that index is not a
            // thumb-stick item.
            return (ThumbStickMenuItem)_menuItems[index];
        }

        public void Load(PlayerInput playerInput)
        {
            this.ThumbStickItem(3).Value = playerInput.MovementThumbStick;
            this.ThumbStickItem(4).Value = playerInput.RotationThumbStick;
        }

        public void Save(PlayerInput playerInput)
        {
            playerInput.MovementThumbStick = this.ThumbStickItem(3).Value;
            playerInput.RotationThumbStick = this.ThumbStickItem(4).Value;
        }
    }
}
