/*
 * A settings menu entry that shows a named key binding. Text joins the name and the key's enum
 * name, for example "Jump: Space". Next and Prev do nothing, so the bound key changes only when
 * Key is set directly.
 */
using Bismuth.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Sprites.Components;
using Microsoft.Xna.Framework;

namespace WarCrawlers.Scenes.Settings.Menus
{
    public class KeyMenuItem : ISettingsMenuItem
    {
        public KeyMenuItem(string name)
        {
            this.Name = name;
        }

        public string Name
        {
            get;
            private set;
        }

        public Keys Key
        {
            get;
            set;
        }

        #region ISettingsMenuItem Members

        public string Text
        {
            get 
            {
                return this.Name + ": " + this.Key;
            }
        }

        public void Next()
        {
        }

        public void Prev()
        {
        }

        #endregion
    }
}
