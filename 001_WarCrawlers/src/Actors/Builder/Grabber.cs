/*
 * A cursor actor lets one player move across the screen, pick up one module, turn it and test
 * where it may be placed. Movement comes from the gamepad's left stick or the directional inputs.
 * Grab puts the module under the Host node and gathers its sprites and circle primitives. Drop
 * detaches the module and clears those lists. While the cursor is visible, each Update moves it
 * and turns any carried module. It then checks the module against the crawler's circles and
 * against the circles under the crawler's WeaponHost, tints the module's sprites, and clamps the
 * position. Hit searches the whole node tree for a menu item or a module circle under the cursor.
 */
using System.Collections.Generic;
using Bismuth;
using Bismuth.Framework;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Input;
using Bismuth.Framework.Physics;
using Bismuth.Framework.Physics.Shapes;
using Bismuth.Framework.Primitives;
using Bismuth.Framework.Sprites;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using WarCrawlers.Input;
using Color = Microsoft.Xna.Framework.Color;

namespace WarCrawlers.Actors.Builder
{
    public class Grabber : Actor
    {
        /// <summary>
        /// Cursor velocity in pixels per millisecond, because Update multiplies it by the frame's
        /// elapsed milliseconds. Each axis is clamped to ±1 before the directional inputs are
        /// applied.
        /// </summary>
        private Vector2 _velocity;
        private List<Sprite> _sprite = new List<Sprite>();
        private List<CirclePrimitive> _circles = new List<CirclePrimitive>();
        /// <summary>
        /// Acceleration used for the directional inputs, in pixels per millisecond squared. At 16
        /// ms per frame, a held input adds 0.08 to the speed each frame.
        /// </summary>
        private float _acc = 0.005f;
        /// <summary>
        /// Scratch list that is cleared and refilled on each overlap check, so circles from earlier
        /// calls do not pile up.
        /// </summary>
        private List<CirclePrimitive> _otherCircles = new List<CirclePrimitive>();


        public MainGame Game { get; set; }
        public PlayerInput PlayerInput { get; set; }
        public WarCrawler Crawler { get; set; }
        public Module Module { get; private set; }

        public bool IsInsideBounds { get; set; }
        public bool IsValidPosition { get; set; }

        public Sprite Pointer { get; set; }
        public INode Host { get; set; }
        public INode GarbageBin { get; set; }

        public override void Initialize()
        {
            Pointer = NodeTree.Find<Sprite>(this, "Pointer");
            Host = NodeTree.Find(this, "Host");
            GarbageBin = NodeTree.Find(this, "GarbageBin");

            SpriteFrame[] spriteFrames = Game.ContentManager.Load<SpriteFrame[]>("SpriteSheets/Cursors", false);

            // The player index picks the cursor frame, so player one gets the first frame of the
            // cursor sheet.
            Pointer.Rectangle = spriteFrames[(int) PlayerInput.PlayerIndex].Rectangle;
        }

        public override void Update(GameTime gameTime)
        {
            float dt = (float) gameTime.ElapsedGameTime.TotalMilliseconds;



            if (IsVisible)
            {
                MouseState ms = Mouse.GetState();
                KeyboardState ks = Keyboard.GetState();
                GamePadState gamePadState = GamePad.GetState(PlayerInput.PlayerIndex);

                // The left stick is scaled into an acceleration. Y is negated because the stick
                // reports up as positive while screen Y grows downward. At full deflection and 16
                // ms, 0.002 * 16 = 0.032 is added per frame, so the speed reaches the 1 px/ms cap
                // in about 32 frames.
                Vector2 dimming = new Vector2(gamePadState.ThumbSticks.Left.X, -gamePadState.ThumbSticks.Left.Y) * 0.002f;
                // Pushing the stick against the current motion zeroes that axis first, so a
                // reversal does not have to brake through the old speed.
                if (_velocity.X * dimming.X < 0)
                    _velocity.X = 0;
                if (_velocity.Y * dimming.Y < 0)
                    _velocity.Y = 0;

                _velocity += dimming * dt;
                const float maxSpeed = 1;

                if (_velocity.X < -maxSpeed)
                    _velocity.X = -maxSpeed;
                if (_velocity.X > maxSpeed)
                    _velocity.X = maxSpeed;
                if (_velocity.Y < -maxSpeed)
                    _velocity.Y = -maxSpeed;
                if (_velocity.Y > maxSpeed)
                    _velocity.Y = maxSpeed;


                // Directional inputs are read only when the stick is exactly centred. Releasing
                // both inputs of an axis stops that axis at once instead of slowing it down.
                if (dimming == Vector2.Zero)
                {
                    if (PlayerInput.Up.IsPressed)
                        _velocity.Y -= _acc * dt;
                    else if (PlayerInput.Down.IsPressed)
                        _velocity.Y += _acc * dt;
                    else
                    {
                        _velocity.Y = 0;
                    }

                    if (PlayerInput.Left.IsPressed)
                        _velocity.X -= _acc * dt;
                    else if (PlayerInput.Right.IsPressed)
                        _velocity.X += _acc * dt;
                    else
                    {
                        _velocity.X = 0;
                    }
                }
                Position += _velocity * dt;

                if (Module != null)
                {
                    // Button rotation turns 0.05 rad per frame, so its speed depends on the frame
                    // rate, unlike movement.
                    if (PlayerInput.RotateLeft.IsPressed)
                        Module.Rotation -= 0.05f;
                    if (PlayerInput.RotateRight.IsPressed)
                        Module.Rotation += 0.05f;

                    Vector2 dir = new Vector2(gamePadState.ThumbSticks.Right.X, -gamePadState.ThumbSticks.Right.Y);
                    // The right stick acts only past length 0.5 (0.25 squared), which gives a dead
                    // zone. It then sets the rotation outright: Theta of the stick's polar form
                    // plus a quarter turn, wrapped into -π..π.
                    if (dir.LengthSquared() > 0.25f)
                    {
                        Module.Rotation = Polar2.CreateFromVector(dir).Theta + MathHelper.PiOver2;
                        Module.Rotation = MathHelper.WrapAngle(Module.Rotation);
                    }


                    // Validation runs before the clamp below, so it sees this frame's unclamped
                    // position.
                    ValidatePosition();
                }

                KeepPositionInside();
            }
        }

        /// <summary>
        /// Putting the module under Host makes it move with the cursor. Its sprites and circles are
        /// gathered once here so that validation can tint and test them every frame.
        /// </summary>
        public void Grab(Module module)
        {
            Pointer.IsVisible = false;
            Module = module;

            Host.Children.Add(module);
            NodeTree.FindAll(module, _sprite);
            NodeTree.FindAll(module, _circles);
        }

        /// <summary>
        /// Detaches the carried module and empties the gathered lists, so the next Grab starts from
        /// an empty set.
        /// </summary>
        public void Drop()
        {
            Host.Children.Remove(Module);
            Module = null;
            _sprite.Clear();
            _circles.Clear();
            Pointer.IsVisible = true;
        }

        public INode Hit()
        {
            return HitTest(NodeTree.GetRoot(this), NodeTree.GetWorldPosition(this));
        }

        /// <summary>
        /// Depth-first search that checks children from last to first and each child before its
        /// parent. The deepest match among the later children wins over its ancestors and earlier
        /// siblings.
        /// </summary>
        public INode HitTest(INode node, Vector2 position)
        {
            for (int i = node.Children.Count - 1; i >= 0; i--)
            {
                INode hit = HitTest(node.Children[i], position);
                if (hit != null)
                    return hit;
            }

            if (IsHit(node, position))
            {
                return node;
            }
            return null;
        }

        private bool IsHit(INode node, Vector2 position)
        {
            if (node is BuilderMenuItem)
            {
                return node.HitTest(position);
            }

            // A module counts as hit only while the cursor is inside the crawler, and only through
            // its direct child circles. A point exactly on a circle's edge is a miss.
            if (node is Module && IsInsideCrawler())
            {
                for (int i = 0; i < node.Children.Count; i++)
                {
                    Vector2 mousePos = position;

                    CirclePrimitive circle = node.Children[i] as CirclePrimitive;
                    if (circle != null)
                    {
                        Vector2 circlePos = NodeTree.GetWorldPosition(circle);
                        float radius = circle.Radius;
                        if (Vector2.DistanceSquared(mousePos, circlePos) < radius*radius)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Clamps the position to 0..1280 by 0..720, with both ends included.
        /// </summary>
        public void KeepPositionInside()
        {
            Vector2 p = Position;

            if (p.X < 0)
                p.X = 0;
            if (p.Y < 0)
                p.Y = 0;
            if (p.X > 1280)
                p.X = 1280;
            if (p.Y > 720)
                p.Y = 720;

            Position = p;
        }

        public void ValidatePosition()
        {
            IsValidPosition = IsModuleInsideCrawler() && !IsModuleOverOtherModules();
            foreach (var sprite in _sprite)
            {
                // Sprites turn red only when the cursor is inside the bounds and the placement is
                // invalid. Outside the bounds they stay white whatever the result.
                sprite.Color = IsValidPosition || !IsInsideBounds ? Microsoft.Xna.Framework.Color.White : Color.Red;
            }
        }

        public bool IsInsideCrawler()
        {
            float radius = ((CircleShape) Crawler.Body.Shape).Radius;
            Vector2 center = NodeTree.GetWorldPosition(Crawler);

            // Inclusive test of the cursor's Position against the crawler body's circle.
            return (Vector2.DistanceSquared(center, Position) <= radius*radius);
        }

        public bool IsModuleInsideCrawler()
        {
            float radius = ((CircleShape)Crawler.Body.Shape).Radius;
            Vector2 center = NodeTree.GetWorldPosition(Crawler);
            float coreCollisionRadius = Crawler.CoreCollision.Radius;

            foreach (CirclePrimitive circle in _circles)
            {
                float radius1 = circle.Radius;
                Vector2 center1 = NodeTree.GetWorldPosition(circle);
                // Each module circle's centre must lie within the body radius and at least
                // coreCollisionRadius plus its own radius from the centre. For example, with body
                // 100, core 20 and circle 10, distances from 30 to 100 are accepted. With no
                // circles the module counts as inside.
                if(Vector2.DistanceSquared(center, center1) > radius*radius || Vector2.DistanceSquared(center, center1) < (coreCollisionRadius + radius1) * (coreCollisionRadius + radius1)) 
                    return false;
            }
            return true;
        }

        public bool IsModuleOverOtherModules()
        {
            _otherCircles.Clear();
            NodeTree.FindAll(Crawler.WeaponHost, _otherCircles);

            foreach (CirclePrimitive otherNode in _otherCircles)
            {
                Vector2 otherCenter = NodeTree.GetWorldPosition(otherNode);
                float otherRadius = otherNode.Radius;
                foreach (CirclePrimitive node in _circles)
                {
                    Vector2 center = NodeTree.GetWorldPosition(node);
                    float radius = otherRadius + node.Radius;
                    // Two circles overlap when their centres are closer than the sum of their
                    // radii. Circles that exactly touch do not count.
                    if (Vector2.DistanceSquared(otherCenter, center) < radius*radius)
                        return true;
                }
            }

            return false;
        }
    }
}
