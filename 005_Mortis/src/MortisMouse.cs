using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using Mortis.src.GameStates;

namespace Mortis.src
{
    /// <summary>
    /// The mouse pointer in world coordinates (the system cursor is shown, so it draws nothing).
    /// It is on an object when that is the topmost (the last drawn) of the level's objects whose
    /// bounds it lies inside, so one click reaches one object; the player is never under it, as
    /// Death cannot drain itself.
    /// </summary>
    public class MortisMouse : MortisObject
    {
        public MortisMouse(MortisLevel level)
            : base(level, default(Vector2), null, Vector2.One)
        {
            CanCollide = false;
        }

        public override void Initialize()
        {
        }

        public override void Update(GameTime gameTime)
        {
            MouseState state = Mouse.GetState();
            Position = level.camera.CameraToWorld(new Vector2(state.X, state.Y));
        }

        public bool IsOnObject(MortisObject obj)
        {
            return obj != level.player && obj == level.Objects.LastOrDefault(o => o.BoundingRectangle.Contains(boundingRectangle.Location));
        }

        public override void DrawObject()
        {
        }
    }
}
