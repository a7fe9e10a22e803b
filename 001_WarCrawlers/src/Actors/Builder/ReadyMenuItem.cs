/*
 * Toggle button for the builder: every Update shows the "On" child when IsReady is true and the
 * "Off" child otherwise, and a click counts when it falls within 40 units of the item's world
 * position.
 */
using Microsoft.Xna.Framework;
using Bismuth.Framework.Composite;

namespace WarCrawlers.Actors.Builder
{
    public class ReadyMenuItem : BuilderMenuItem
    {
        public INode Off { get; set; }
        public INode On { get; set; }
        public bool IsReady { get; set; }

        public override void Initialize()
        {
            base.Initialize();
            this.Off = NodeTree.Find(this, "Off");
            this.On = NodeTree.Find(this, "On");
        }

        public override void Update(GameTime gameTime)
        {
            if (this.IsReady)
            {
                this.On.IsVisible = true;
                this.Off.IsVisible = false;
            }
            else
            {
                this.On.IsVisible = false;
                this.Off.IsVisible = true;
            }
        }

        public override bool HitTest(Vector2 position)
        {
            // Comparing squared distances avoids a square root: a point offset by (30, 30) gives
            // 1800, which is above 1600, so it misses.
            return Vector2.DistanceSquared(position, this.WorldPosition) < 40 * 40;
        }
    }
}
