/*
 * An indexed list of settings menu items, with a count and a screen position.
 */
using Microsoft.Xna.Framework;

namespace WarCrawlers.Scenes.Settings.Menus
{
    public interface ISettingsMenu
    {
        ISettingsMenuItem this[int index] { get; }
        int Count { get; }

        Vector2 Position { get; }
    }
}
