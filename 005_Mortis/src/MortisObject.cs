/*
 * A game object whose position lives in an integer bounding rectangle, sized from given dimensions
 * or its texture and multiplied by a scale. Initialize loads the texture through the level's
 * content manager, which also sizes the rectangle when no dimensions were given. Each Update runs
 * the behaviors, lets a move-to-target steer the velocity, adds acceleration while airborne and
 * shifts the rectangle by velocity times elapsed milliseconds. checkCollision pushes the object
 * out of one overlapping object, and DrawObject draws it at the camera-mapped position.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Mortis.src.GameStates;
using System.Collections.Generic;

namespace Mortis.src
{
    public class MortisObject
    {
        protected const float EPSILON = .00001f;
        protected Texture2D texture;
        protected Rectangle? renderOffset;
        protected SpriteEffects spriteEffects;
        protected Vector2 boundingOffset;
        public Vector2 boundingDimensions;
        protected bool isOnGround = true;
        protected bool canMove = true;
        protected Vector2 velocity;
        protected Vector2 Acceleration;
        protected readonly Vector2 startPos;
        public MoveToTarget moveToTarget;
        public Color color = Color.White;
        public string key;
        public IList<Behavior> behaviors;
	    private bool _canCollide;

        public Vector2 BoundingOffset { get { return boundingOffset; } }
        public bool CanCollide { get { return _canCollide; } protected set { _canCollide = value; } }
        public Vector2 Velocity { get { return velocity; } set { velocity = value; } }
        public SpriteEffects Effects { get { return spriteEffects; } }

        #region Texture
        /// <summary>
        /// Setting a texture resizes the rectangle, but only takes the texture's size while
        /// boundingDimensions is still zero.
        /// </summary>
        public Texture2D Texture { get { return texture; } set { texture = value; UpdateSize(); } }
        public Rectangle? RenderOffset { get { return renderOffset; } }
        #endregion

        #region Drawing/Collision
        protected Rectangle boundingRectangle;
        public Vector2 Position
        {
            // Position is the rectangle's top-left minus boundingOffset, and the setter truncates
            // to int: position (10.7, 3) with offset (2, 2) stores X=12, Y=5, so Position reads
            // back (10, 3).
            get { return new Vector2(boundingRectangle.X, boundingRectangle.Y) - boundingOffset; }
            set
            {
                boundingRectangle.X = (int) (value.X + boundingOffset.X);
                boundingRectangle.Y = (int)(value.Y + boundingOffset.Y);
            }
        }
        public Rectangle BoundingRectangle { get { return boundingRectangle; } }
        public MortisLevel level { get; protected set; }
        #endregion
        public string textureString;
        private float _scale;
        public float Scale { get { return _scale; } 
            set 
            {
                _scale = value;
                UpdateSize();
            } 
        }
        #region Initialization

        public MortisObject(MortisLevel level, Vector2 position = default(Vector2), string textureString = null,
            Vector2? boundingDimensions = null, Vector2? boundingOffset = null, float scale = 1, 
            SpriteEffects spriteEffects = default(SpriteEffects), IList<Behavior> behaviors = null)
        {
            this.boundingOffset = boundingOffset ?? Vector2.Zero;
            textureString = textureString ?? "Assets/global/death/death";
            this.level = level;
            this.textureString = textureString;
            this.boundingDimensions = boundingDimensions ?? default(Vector2);
            // The Position setter reads boundingOffset, so the offset has to be assigned first;
            // the rectangle's size is still zero at this point.
            Position = position;
            velocity = Vector2.Zero;
            // The Scale setter runs UpdateSize while the texture is still null, so with zero
            // dimensions the size waits until Initialize sets Texture.
            Scale = scale;
            this.spriteEffects = spriteEffects;
            // Records the position passed in, before any movement.
            startPos = position;
            CanCollide = true;
            this.behaviors = behaviors ?? new List<Behavior>();
        }
        public virtual void Initialize()
        {
            Texture = level.Content.Load<Texture2D>(textureString);
        }
        protected void UpdateSize()
        {
            // Zero dimensions mean the texture's size is used, and this is copied once, so a later
            // texture of another size keeps the old dimensions; a 32x48 texture at scale 2 gives a
            // 64x96 rectangle.
            if (boundingDimensions == Vector2.Zero)
            {
                if (texture == null)
                    return;
                boundingDimensions = new Vector2(texture.Width, texture.Height);
            }
            boundingRectangle.Height = (int) (boundingDimensions.Y * Scale);
            boundingRectangle.Width = (int)(boundingDimensions.X * Scale);
        }
        #endregion

        protected void checkCollision() //resolves last collision
        {
            #region Collision Detection
            // Only the single object returned here is resolved on each call.
            MortisObject hit = level.CollisionChecker.CheckCollision(this);
            if (hit != null)
            {
                Rectangle otherRect = hit.boundingRectangle;
                //does not account for distance traveled between frames because velocity is far slower than collision thickness

                Vector2 depth = boundingRectangle.GetIntersectionDepth(otherRect);
                float adx = Math.Abs(depth.X);
                float ady = Math.Abs(depth.Y);
                Vector2[] fixes = new Vector2[4];
                // Fixes go on the axis with the smaller overlap first, each one pixel past the
                // depth: depth (5, -3) gives (0,-4), (0,4), (6,0), (-6,0).
                if (ady < adx) //if more of a vertical collision
                {
                    fixes[0] = new Vector2(0, depth.Y + Math.Sign(depth.Y));
                    fixes[1] = -fixes[0];
                    fixes[2] = new Vector2(depth.X + Math.Sign(depth.X), 0);
                    fixes[3] = -fixes[2];

                }
                else
                {
                    fixes[0] = new Vector2(depth.X + Math.Sign(depth.X), 0);
                    fixes[1] = -fixes[0];
                    fixes[2] = new Vector2(0, depth.Y + Math.Sign(depth.Y));
                    fixes[3] = -fixes[2];
                }
                Vector2 cPos = Position;
                // Index 0, the shallow-axis fix, is the fallback when no candidate clears.
                int fix = 0;
                for (int i = 0; i < fixes.Length; i++)
                {
                    // Each attempt starts from the original position so that earlier fixes do not
                    // add up. A fix longer than the object itself would carry it past the far end
                    // of a wide platform, so it is not taken.
                    Position = cPos;
                    Position += fixes[i];
                    if (Math.Abs(fixes[i].X) <= boundingRectangle.Width && Math.Abs(fixes[i].Y) <= boundingRectangle.Height
                        && level.CollisionChecker.CheckCollision(this) == null)
                    {
                        fix = i;
                        break;
                    }
                }
                // Without a fix that clears, the preferred one stays and the next frame goes on.
                Position = cPos + fixes[fix];

            }
            #endregion
        }
        /// <summary>
        /// Behaviors run before steering and gravity, so any velocity they set is then adjusted by
        /// moveToTarget and acceleration in the same frame.
        /// </summary>
        public virtual void Update(GameTime gameTime)
        {
            foreach(Behavior behavior in behaviors)
            {
                behavior.Check(this);
            }
            if (moveToTarget != null)
                velocity = moveToTarget.AdjustedVelocity(this, boundingRectangle.Center.ToVector(), velocity);
            // Velocity and acceleration are per millisecond, and acceleration is only added while
            // isOnGround is false.
            if (!isOnGround)
                velocity += Acceleration * (float)gameTime.ElapsedGameTime.TotalMilliseconds;
            if (canMove)
            {
                Vector2 dPosition = velocity * (float)gameTime.ElapsedGameTime.TotalMilliseconds;

                // The displacement is truncated to whole pixels on each frame: velocity 0.05 over
                // 16 ms gives 0.8, which moves the rectangle by 0.
                boundingRectangle.Offset((int)dPosition.X, (int)dPosition.Y);
            }
        }
        public virtual void DrawObject()
        {
            Vector2 screenPos = level.camera.WorldToCamera(Position);
            // RenderOffset is the source rectangle, where null draws the whole texture, and the
            // texture is scaled by both camera zoom and Scale around the top-left origin.
            level.spriteBatch.Draw(Texture, level.camera.WorldToCamera(Position), RenderOffset, color, 0, Vector2.Zero, level.camera.Zoom * Scale, Effects, 0);

        }

        public void Destroy()
        {
            // Removal is left to the level; this object keeps its fields and can still be
            // referenced.
            level.Remove(this);
        }
    }
}
