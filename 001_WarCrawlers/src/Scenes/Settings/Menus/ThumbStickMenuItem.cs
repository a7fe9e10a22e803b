/*
 * Settings entry that chooses a thumbstick. With only two values, Next and Prev both switch
 * between Left and Right, and the text shows the name and the choice, such as "Move: Left".
 */
using WarCrawlers.Input;

namespace WarCrawlers.Scenes.Settings.Menus
{
    public class ThumbStickMenuItem : ISettingsMenuItem
    {
        public ThumbStickMenuItem(string name)
        {
            Name = name;
        }

        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Starts as Left, the enum's default value, unless it is set.
        /// </summary>
        public ThumbStick Value
        {
            get;
            set;
        }

        public string Text
        {
            get
            {
                return Name + ": " + Value;
            }
        }

        public void Next()
        {
            Value = Value == ThumbStick.Left ? ThumbStick.Right : ThumbStick.Left;
        }

        public void Prev()
        {
            Value = Value == ThumbStick.Left ? ThumbStick.Right : ThumbStick.Left;
        }
    }
}
