/*
 * Draws a collider sprite over each CirclePrimitive in every crawler module's node tree, scaled to
 * that circle's radius. Initialize loads the three collider frames and must run before Draw, which
 * picks one frame per circle by radius.
 */
using System.Collections.Generic;
using Bismuth.Framework;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Primitives;
using Bismuth.Framework.Sprites;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WarCrawlers.Actors.Builder.Layers
{
    public class BuilderGridLayer : Node, ISprite
    {
        /// <summary>
        /// Scratch list reused for every module; it is cleared before each search so only that
        /// module's circles are drawn.
        /// </summary>
        private readonly List<CirclePrimitive> _collisionZones = new List<CirclePrimitive>();
        private readonly SpriteFrame[]         _colliders      = new SpriteFrame[3];


        public MainGame    Game    { get; set; }
        public WarCrawler Crawler { get; set; }

        public void Initialize()
        {
            _colliders[0] = Game.ContentManager.Load<SpriteFrame>("SpriteSheets/BuilderGrid#Collider32");
            _colliders[1] = Game.ContentManager.Load<SpriteFrame>("SpriteSheets/BuilderGrid#Collider48");
            _colliders[2] = Game.ContentManager.Load<SpriteFrame>("SpriteSheets/BuilderGrid#Collider64");
        }

        public void Draw(ISpriteBatch spriteBatch)
        {
            foreach (var module in Crawler.Modules)
            {
                _collisionZones.Clear();
                NodeTree.FindAll(module, _collisionZones);

                for (int i = 0; i < _collisionZones.Count; i++)
                {
                    float radius        = _collisionZones[i].Radius;
                    Vector2 worldPosition = _collisionZones[i].WorldPosition;

                    // A radius above 32 uses the largest frame scaled by r/32, above 24 the middle
                    // frame by r/24, and otherwise the smallest by r/16. For example, radius 40
                    // gives scale 1.25 on frame 2, and radius 20 gives 1.25 on frame 0.
                    if (radius > 32)
                        Draw(spriteBatch, _colliders[2], worldPosition, radius, 32);
                    else if (radius > 24)
                        Draw(spriteBatch, _colliders[1], worldPosition, radius, 24);
                    else
                        Draw(spriteBatch, _colliders[0], worldPosition, radius, 16);
                }
            }
        }

        private void Draw(ISpriteBatch spriteBatch, SpriteFrame f, Vector2 p, float r, float s)
        {
            // Drawn at the circle's world position, around the frame's origin, with uniform scale
            // r / s.
            spriteBatch.Draw(f.Texture, p, f.Rectangle, Color.White, 0, f.Origin, r / s, SpriteEffects.None, 0);
        }
    }
}
