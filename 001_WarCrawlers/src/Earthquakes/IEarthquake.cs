/*
 * Contract for a screen shake that supplies a transform matrix and reports when it is finished.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WarCrawlers.Earthquakes
{
    public interface IEarthquake
    {
        Matrix Matrix { get; }

        bool IsFinished { get; }

        void Update(GameTime gameTime);
    }
}
