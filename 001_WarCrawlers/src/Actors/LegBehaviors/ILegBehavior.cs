/*
 * Contract for a leg behavior that is initialized, updated and eventually finishes.
 */
using Microsoft.Xna.Framework;

namespace WarCrawlers.Actors.LegBehaviors
{
    public interface ILegBehavior
    {
        bool IsFinished { get; }

        void Initialize();
        void Update(GameTime gameTime);
    }
}
