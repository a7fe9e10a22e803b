/*
 * Settings entry that cycles through a list of resolutions by index and wraps at both ends. A 0 by
 * 0 Resolution means "Auto": its text reads Auto, and Create replaces it with the adapter's
 * current display mode. Resolution values compare equal by width and height.
 */
using Microsoft.Xna.Framework.Graphics;

namespace WarCrawlers.Scenes.Settings.Menus
{
    public class ResolutionMenuItem : ISettingsMenuItem
    {
        public int SelectedIndex
        {
            get;
            set;
        }

        public Resolution[] Resolutions
        {
            get;
            set;
        }

        public string Text
        {
            get
            {
                // Reading this with an empty Resolutions array, or with SelectedIndex out of
                // range, throws.
                return "Resolution: " + Resolutions[SelectedIndex].ToString();
            }
        }

        public void Next()
        {
            // Wraps forward: with three resolutions, index 2 goes to 3, which is past the end, so
            // it becomes 0.
            SelectedIndex++;
            if (SelectedIndex > Resolutions.Length - 1)
                SelectedIndex = 0;
        }

        public void Prev()
        {
            // Wraps backward: with three resolutions, index 0 goes to -1, so it becomes 2.
            SelectedIndex--;
            if (SelectedIndex < 0)
                SelectedIndex = Resolutions.Length - 1;
        }

        /// <summary>
        /// Returns the stored entry as it is, so an Auto entry stays 0 by 0 here; use Create to
        /// resolve it.
        /// </summary>
        public Resolution Current
        {
            get { return Resolutions[SelectedIndex]; }
        }

        public Resolution Create(MainGame game)
        {
            Resolution resolution = Resolutions[SelectedIndex];

            // A 0 by 0 entry is resolved to the current display mode's size when it is applied.
            if (resolution.Width == 0 && resolution.Height == 0)
            {
                DisplayMode displayMode = game.GraphicsDevice.Adapter.CurrentDisplayMode;
                return new Resolution(displayMode.Width, displayMode.Height);
            }

            return resolution;
        }
    }

    public class Resolution
    {
        public Resolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width
        {
            get;
            set;
        }

        public int Height
        {
            get;
            set;
        }

        public override string ToString()
        {
            if (Width == 0 && Height == 0)
                return "Auto";
            else
                return Width + " x " + Height;
        }

        public override bool Equals(object obj)
        {
            Resolution resolution = obj as Resolution;
            if (resolution == null)
                return false;

            return resolution.Width == Width && resolution.Height == Height;
        }

        public override int GetHashCode()
        {
            // Equal resolutions always hash the same. Swapped sizes, such as 1280 x 720 and 720 x
            // 1280, also collide, even though Equals treats them as different.
            return Width ^ Height;
        }
    }
}
