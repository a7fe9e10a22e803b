/*
 * One weapon entry in a preset: a type name, an action index, a position and a rotation.
 */
namespace WarCrawlers.Settings
{
    using Microsoft.Xna.Framework;

    public class WeaponPreset
    {
        public string Type { get; set; }

        public int ActionIndex { get; set; }

        public Vector2 Position { get; set; }

        public float Rotation { get; set; }
    }
}
