using Microsoft.Xna.Framework;
using System;

namespace XNAUtils.screens
{
    /// <summary>
    /// Carries the player index for menu and screen events, so a handler can tell which player
    /// triggered them.
    /// </summary>
    public class PlayerIndexEventArgs : EventArgs
    {
        /// <summary>
        /// The player who triggered the event.
        /// </summary>
        private PlayerIndex playerIndex;

        /// <summary>
        /// Constructor.
        /// </summary>
        public PlayerIndexEventArgs(PlayerIndex playerIndex)
        {
            // The index is set once here and only exposed through a read-only property.
            this.playerIndex = playerIndex;
        }

        /// <summary>
        /// Gets the player who triggered this event.
        /// </summary>
        public PlayerIndex PlayerIndex
        {
            get { return playerIndex; }
        }
    }
}
