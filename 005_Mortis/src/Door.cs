using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Mortis.src.GameStates;

namespace Mortis.src
{
    /// <summary>
    /// The level's exit. Its sheet holds two frames side by side, closed then open. The player
    /// walking into it while it is open enters it, once.
    /// </summary>
    public class Door : MortisObject
    {
        public delegate void EnteredEventHandler(object sender);
        public event EnteredEventHandler Entered;

        private bool open;
        private bool entered;

        public Door(MortisLevel level, Vector2 position, bool open, string key)
            : base(level, position, "Assets/global/door/door")
        {
            this.open = open;
            this.key = key;
            CanCollide = false;
        }

        public override void Initialize()
        {
            base.Initialize();
            boundingDimensions = new Vector2(texture.Width / 2, texture.Height);
            UpdateSize();
            UpdateFrame();
        }

        public bool IsOpen()
        {
            return open;
        }

        public void Open()
        {
            open = true;
            UpdateFrame();
        }

        public void Close()
        {
            open = false;
            UpdateFrame();
        }

        public void Enter()
        {
            if (!open || entered)
                return;
            entered = true;
            if (Entered != null)
                Entered(this);
        }

        private void UpdateFrame()
        {
            if (texture != null)
                renderOffset = new Rectangle(open ? texture.Width / 2 : 0, 0, texture.Width / 2, texture.Height);
        }
    }
}
