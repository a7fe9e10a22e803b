using Microsoft.Xna.Framework;

using Mortis.src.GameStates;

namespace Mortis.src
{
    /// <summary>
    /// The cat of the older kid level, which the Kid watches through SatisfiedChanged.
    /// </summary>
    class Cat : InteractiveMortisObject
    {
        public Cat(MortisLevel level, Vector2 position = default(Vector2), string textureString = null)
            : base(level, position, textureString)
        {
        }
    }
}
