using Microsoft.Xna.Framework;

namespace Mortis.src
{
    /// <summary>
    /// The route of an object, from where it starts. Only the older Kid keeps one.
    /// </summary>
    class Path
    {
        public Vector2 Start { get; private set; }

        public Path(Vector2 start)
        {
            Start = start;
        }
    }
}
