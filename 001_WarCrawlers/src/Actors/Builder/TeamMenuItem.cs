/*
 * Builder menu item that steps through four team values on each click and shows only the sprite
 * for the current team. Hit testing uses a circle around its world position.
 */
namespace WarCrawlers.Actors.Builder
{
    using System.Collections.Generic;

    using Bismuth.Framework.Composite;
    using Bismuth.Framework.Sprites;

    using Microsoft.Xna.Framework;

    public class TeamMenuItem : BuilderMenuItem
    {
        public Team Team { get; set; }

        /// <summary>
        /// Filled in Initialize with the sprites found under this node. Update reads the first four
        /// entries in team order 1 to 4, so at least four must exist.
        /// </summary>
        private List<Sprite> _sprites = new List<Sprite>(); 
        
        public override void Initialize()
        {
            NodeTree.FindAll(this, _sprites);

            base.Initialize();
        }

        public override void Click()
        {
            int team = (int)this.Team;
            team++;
            // Wraps after the fourth team: a Team of 4 becomes 5 here and is reset to 1.
            if (team > 4)
            {
                team = 1;
            }
            this.Team = (Team)team;
        }

        public override void Update(GameTime gameTime)
        {
            for (int i = 0; i < 4; i++)
            {
                _sprites[i].IsVisible = (int)this.Team == (i + 1);
            }

            base.Update(gameTime);
        }

        public override bool HitTest(Vector2 position)
        {
            // Compares squared distances (40 squared is 1600), so no square root is needed; a
            // point 30 units away gives 900 and hits.
            return Vector2.DistanceSquared(position, this.WorldPosition) < 40*40;
        }
    }
}
