/*
 * Camera that keeps a set of actors in view inside a world box. Each Update fits a box around all
 * actors, works out the scale and centre needed to show it, eases the current values toward them
 * and rebuilds the world-to-screen matrix. ScreenSize, WorldBox and ActorBox must be set before
 * Reset or Update, because the scale divides by the screen size. Draw is a debug overlay of these
 * boxes.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

using Bismuth.Framework;
using Bismuth.Framework.Primitives;

using WarCrawlers.Actors;

namespace WarCrawlers
{
    public class ZoomManager
    {
        public Vector2 ScreenSize { get; set; }
        public BoundingBox2 WorldBox { get; set; }
        /// <summary>
        /// Box around an actor's position, in world units, that the view tries to keep on screen.
        /// </summary>
        public BoundingBox2 ActorBox { get; set; }

        public List<Actor> Actors
        {
            get { return _actors; }
        }

        public Matrix TransformMatrix
        {
            get { return _transformMatrix; }
        }

        /// <summary>
        /// Fraction of the remaining gap closed per update; with the default 0.05, a scale of 1
        /// heading for 2 becomes 1.05 after one update. The rate is per call, not per second.
        /// </summary>
        public float ZoomSpeed
        {
            get { return _zoomSpeed; }
            set { _zoomSpeed = value; }
        }

        private float _scale;
        private float _targetScale;
        private Vector2 _center;
        private Vector2 _targetCenter;
        private BoundingBox2 _zoomBox;
        private List<Actor> _actors = new List<Actor>();
        private Matrix _transformMatrix = Matrix.Identity;
        private float _zoomSpeed = 0.05f;

        public ZoomManager()
        {
        }

        /// <summary>
        /// Snaps straight to a view of the whole world box with no easing, ignoring the actors.
        /// </summary>
        public void Reset()
        {
            _zoomBox = WorldBox;
            ComputeTargetScale();
            ComputeTargetCenter();
            _scale = _targetScale;
            _center = _targetCenter;
            ComputeTransformMatrix();
        }

        public void Update(GameTime gameTime)
        {
            ComputeZoomBox();
            ComputeTargetScale();
            ComputeTargetCenter();
            _scale += (_targetScale - _scale) * _zoomSpeed;
            _center += (_targetCenter - _center) * _zoomSpeed;
            ComputeTransformMatrix();
        }

        private void ComputeZoomBox()
        {
            // The union of all actor boxes is clipped to the world; with no actors the whole world
            // is framed.
            if (_actors.Count > 0)
            {
                _zoomBox = _actors[0].Position + ActorBox;
                for (int i = 1; i < _actors.Count; i++)
                {
                    _zoomBox = _zoomBox.Union(_actors[i].Position + ActorBox);
                }
                _zoomBox = WorldBox.Intersection(_zoomBox);
            }
            else
            {
                _zoomBox = WorldBox;
            }
        }

        /// <summary>
        /// Scale is world units per screen pixel, and the larger axis ratio wins so the whole box
        /// fits: a 2560 by 720 box on a 1280 by 720 screen gives ratios 2 and 1, so 2, showing 2560
        /// by 1440 world units.
        /// </summary>
        private void ComputeTargetScale()
        {
            Vector2 size = _zoomBox.Max - _zoomBox.Min;
            float scaleX = size.X / ScreenSize.X;
            float scaleY = size.Y / ScreenSize.Y;
            _targetScale = Math.Max(scaleX, scaleY);
        }

        /// <summary>
        /// Moves the centre so the view edges stay inside the world; when the view is larger than
        /// the world on an axis, both checks fire and the max-side clamp, applied last, wins.
        /// </summary>
        private void ComputeTargetCenter()
        {
            _targetCenter = _zoomBox.Center();
            Vector2 halfView = ScreenSize * _targetScale * 0.5f;

            if (_targetCenter.X - halfView.X < WorldBox.Min.X)
            {
                _targetCenter.X = WorldBox.Min.X + halfView.X;
            }
            if (_targetCenter.X + halfView.X > WorldBox.Max.X)
            {
                _targetCenter.X = WorldBox.Max.X - halfView.X;
            }
            if (_targetCenter.Y - halfView.Y < WorldBox.Min.Y)
            {
                _targetCenter.Y = WorldBox.Min.Y + halfView.Y;
            }
            if (_targetCenter.Y + halfView.Y > WorldBox.Max.Y)
            {
                _targetCenter.Y = WorldBox.Max.Y - halfView.Y;
            }
        }

        private void ComputeTransformMatrix()
        {
            Vector2 halfScreen = ScreenSize * 0.5f;
            // Translating by minus the centre, dividing by the scale and then shifting by half the
            // screen puts the centre at the middle of the screen.
            _transformMatrix = Matrix.CreateTranslation(-_center.X, -_center.Y, 0)
                * Matrix.Invert(Matrix.CreateScale(_scale, _scale, 1))
                * Matrix.CreateTranslation(halfScreen.X, halfScreen.Y, 0);
        }

        /// <summary>
        /// Shifts a box, without resizing it, to lie inside the world; on an axis where the box is
        /// wider than the world only the min side is corrected. Only the debug Draw uses it.
        /// </summary>
        private BoundingBox2 KeepInside(BoundingBox2 box)
        {
            Vector2 offset = Vector2.Zero;

            if (box.Min.X < WorldBox.Min.X)
            {
                offset.X = WorldBox.Min.X - box.Min.X;
            }
            else if (box.Max.X > WorldBox.Max.X)
            {
                offset.X = WorldBox.Max.X - box.Max.X;
            }

            if (box.Min.Y < WorldBox.Min.Y)
            {
                offset.Y = WorldBox.Min.Y - box.Min.Y;
            }
            else if (box.Max.Y > WorldBox.Max.Y)
            {
                offset.Y = WorldBox.Max.Y - box.Max.Y;
            }

            return box + offset;
        }

        public void Draw(PrimitiveBatch primitiveBatch)
        {
            PrimitiveBrush brush = new PrimitiveBrush
            {
                BorderAlignment = default(BorderAlignment),
                BorderThickness = 8,
                BorderColor = Color.YellowGreen,
                FillColor = Color.Transparent
            };
            primitiveBatch.DrawRectangle(WorldBox, Vector2.Zero, brush);

            brush.BorderColor = Color.Red;
            foreach (Actor actor in _actors)
            {
                primitiveBatch.DrawRectangle(KeepInside(ActorBox + actor.Position), Vector2.Zero, brush);
            }

            brush.BorderColor = Color.Blue;
            primitiveBatch.DrawRectangle(_zoomBox, Vector2.Zero, brush);

            // The visible area is found by mapping the screen corners back through the inverse
            // transform.
            brush.BorderColor = Color.Purple;
            Matrix invTransform = Matrix.Invert(_transformMatrix);
            BoundingBox2 screenBox = new BoundingBox2(Vector2.Zero, ScreenSize);
            screenBox.Min = Vector2.Transform(screenBox.Min, invTransform);
            screenBox.Max = Vector2.Transform(screenBox.Max, invTransform);
            primitiveBatch.DrawRectangle(screenBox, Vector2.Zero, brush);
        }
    }
}
