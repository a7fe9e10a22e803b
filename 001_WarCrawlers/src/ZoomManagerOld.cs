/*
 * Camera that frames every tracked actor. Each Update unions an ActorBox placed at every actor's
 * position and clips the result to WorldBox. It then picks the scale at which that box fits the
 * screen and clamps the center so the view stays inside the world. The current scale and center
 * ease 0.2% of the way toward those targets on each call, and the result is built into
 * TransformMatrix. With no actors it snaps to an identity view. Draw outlines the world, the
 * visible area and both centers for debugging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Bismuth.Framework;
using Bismuth.Framework.Primitives;
using WarCrawlers.Actors;

namespace WarCrawlers
{
    public class ZoomManagerOld
    {
        public Vector2 ScreenSize { get; set; }
        public BoundingBox2 WorldBox { get; set; }
        public BoundingBox2 ActorBox { get; set; }
        public List<Actor> Actors
        {
            get { return _actors; }
        }
        private List<Actor> _actors = new List<Actor>();

        private float _targetScale;
        private Vector2 _targetCenter;

        private float _zoomSpeed = 0.002f;

        private Vector2 _center;
        /// <summary>
        /// World units per screen unit: 2 shows twice as much world as screen pixels.
        /// </summary>
        public float _scale { get; private set; }

        public Matrix TransformMatrix { get; set; }

        public void Reset()
        {
            // With no actors, the next Update overwrites these values anyway.
            _center = new Vector2(1280, 720);
            _scale = 2;
        }
        public void Update(GameTime gameTime)
        {
            if (this.Actors.Count > 0)
            {
                BoundingBox2 bounds = this._actors[0].Position + this.ActorBox;
                for (int i = 1; i < this._actors.Count; i++)
                {
                    bounds = bounds.Union(this._actors[i].Position + this.ActorBox);
                }
                bounds = this.WorldBox.Intersection(bounds);

                Vector2 sceenSize = this.ScreenSize;
                Vector2 boundsSize = bounds.Max - bounds.Min;

                float xScale = boundsSize.X / sceenSize.X;
                float yScale = boundsSize.Y / sceenSize.Y;

                // The larger ratio lets both axes fit: bounds of 1600x600 on a 1280x720 screen
                // give 1.25 and 0.83, so 1.25 shows 1600x900 of world.
                _targetScale = Math.Max(xScale, yScale);
                _targetCenter = bounds.Center();

                // Half the world area visible at the target scale, used to keep the view inside
                // WorldBox. When the view is wider than the world, the max-edge check runs second
                // and wins.
                Vector2 targetHalfBox = _targetScale * sceenSize * 0.5f;

                if (_targetCenter.X - targetHalfBox.X < WorldBox.Min.X)
                {
                    _targetCenter.X = WorldBox.Min.X + targetHalfBox.X;
                }
                if (_targetCenter.X + targetHalfBox.X > WorldBox.Max.X)
                {
                    _targetCenter.X = WorldBox.Max.X - targetHalfBox.X;
                }
                if (_targetCenter.Y - targetHalfBox.Y < WorldBox.Min.Y)
                {
                    _targetCenter.Y = WorldBox.Min.Y + targetHalfBox.Y;
                }
                if (_targetCenter.Y + targetHalfBox.Y > WorldBox.Max.Y)
                {
                    _targetCenter.Y = WorldBox.Max.Y - targetHalfBox.Y;
                }

                // Easing: each call closes 0.2% of the remaining gap, so it takes about 346 calls
                // to close half of it.
                _scale += (_targetScale - _scale) * _zoomSpeed;
                _center += (_targetCenter - _center) * _zoomSpeed;
                Vector2 halfSize = sceenSize * 0.5f;
                // XNA applies these left to right: move the center to the origin, divide by the
                // scale, then shift to the screen center. At scale 2, a point 200 right of center
                // lands 100 right of mid-screen.
                this.TransformMatrix = Matrix.CreateTranslation(new Vector3(-_center.X, -_center.Y, 0)) * 
                                        Matrix.Invert(Matrix.CreateScale(_scale)) * 
                                        Matrix.CreateTranslation(new Vector3(halfSize.X, halfSize.Y, 0));
            }
            else
            {
                Vector2 sceenSize = ScreenSize;
                _center = sceenSize * 0.5f;
                _scale = 1;
                this.TransformMatrix = Matrix.Identity;
            }
        }

        public void Draw(PrimitiveBatch primitiveBatch)
        {
            PrimitiveBrush r = new PrimitiveBrush();
            r.BorderAlignment = BorderAlignment.Outside;
            r.BorderThickness = 8;
            r.BorderColor = Color.YellowGreen;
            r.FillColor = Color.Transparent;
            primitiveBatch.DrawRectangle(this.WorldBox, Vector2.Zero, r);
            r.BorderColor = Color.Red;
            r.BorderColor = Color.Blue;
            r.BorderColor = Color.Purple;

            // The inverse maps the screen corners back into world space to outline the area
            // currently visible.
            Matrix invert = Matrix.Invert(this.TransformMatrix);

            BoundingBox2 dest = new BoundingBox2(Vector2.Zero, this.ScreenSize);
            dest.Min = Vector2.Transform(dest.Min, invert);
            dest.Max = Vector2.Transform(dest.Max, invert);
            primitiveBatch.DrawRectangle(dest, Vector2.Zero, r);

            // Drawing the target center next to the current center shows how far the easing still
            // lags.
            primitiveBatch.DrawCircle(this._targetCenter, 10, r);
            primitiveBatch.DrawCircle(this._center, 10, r);
        }
    }
}
