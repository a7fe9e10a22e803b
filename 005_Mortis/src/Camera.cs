using System;

using Microsoft.Xna.Framework;

using Mortis.src.GameStates;

namespace Mortis.src
{
    /// <summary>
    /// Maps world coordinates to the screen: the world point at Position shows at the top left
    /// corner, and Zoom scales everything. Unless it is fixed, the camera follows the player
    /// horizontally, never left of where the level file puts it.
    /// </summary>
    public class Camera
    {
        private MortisLevel level;
        private Player player;
        private bool isFixed;
        private Vector2 start;

        public Vector2 Position;
        public float Zoom { get; set; }

        public Camera(MortisLevel level, Player player, bool isFixed, float zoom, Vector2 position)
        {
            this.level = level;
            this.player = player;
            this.isFixed = isFixed;
            this.Zoom = zoom;
            this.Position = position;
            this.start = position;
        }

        public void Update(int viewportWidth)
        {
            if (isFixed)
                return;
            float centre = player.BoundingRectangle.Center.X - viewportWidth / 2f / Zoom;
            Position.X = Math.Max(start.X, centre);
        }

        public Vector2 WorldToCamera(Vector2 world)
        {
            return (world - Position) * Zoom;
        }

        public Vector2 CameraToWorld(Vector2 camera)
        {
            return camera / Zoom + Position;
        }
    }
}
