/*
 * Combines the active screen-shake effects into one transform. Push adds an earthquake, and Update
 * advances each unfinished earthquake and drops finished ones. Matrix multiplies the remaining
 * earthquakes' matrices in push order, starting from the identity, so with none active it returns
 * the identity.
 */
namespace WarCrawlers.Earthquakes
{
    #region Using Directives

    using System.Collections.Generic;

    using Microsoft.Xna.Framework;

    #endregion

    public class EarthquakeManager
    {
        #region Fields

        private List<IEarthquake> _pushed = new List<IEarthquake>();

        #endregion

        #region Public Properties

        public Matrix Matrix
        {
            get
            {
                Matrix result = Matrix.Identity;

                // Matrix multiplication is not commutative, so the result depends on push order.
                for (int i = 0; i < this._pushed.Count; i++)
                {
                    result *= this._pushed[i].Matrix;
                }

                return result;
            }
        }

        #endregion

        #region Public Methods

        public void Push(IEarthquake earthquake)
        {
            this._pushed.Add(earthquake);
        }

        public void Update(GameTime gameTime)
        {
            // Walking backward means RemoveAt does not shift entries that are still to be visited.
            // A finished earthquake is removed without a last Update.
            for (int i = this._pushed.Count - 1; i >= 0; i--)
            {
                if (this._pushed[i].IsFinished)
                {
                    this._pushed.RemoveAt(i);
                }
                else
                {
                    this._pushed[i].Update(gameTime);
                }
            }
        }

        #endregion
    }
}
