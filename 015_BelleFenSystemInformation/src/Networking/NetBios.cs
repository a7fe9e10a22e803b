using System;

namespace BelleFen.SystemInformation.Networking
{
    /// <summary>
    /// Provides methods to manage NETBIOS.
    /// </summary>
    public static class NetBios
    {
        /// <summary>
        /// Gets the current NETBIOS local sessions.
        /// </summary>
        public static NetBiosSessionCollection LocalSessions => new NetBiosSessionCollection();
        /// <summary>
        /// Gets the NETBIOS sessions of a specified server.
        /// </summary>
        /// <param name="server">The server where we are going to retrieve the sessions.</param>
        public static NetBiosSessionCollection GetServerSessions(string server) => new NetBiosSessionCollection(server);

        /// <summary>
        /// Disconnects all sessions.
        /// </summary>
        /// <param name="server">The sever where we want to disconnect all sessions.</param>
        /// <returns>The number of disconnected sessions.</returns>
        public static int DisconnectAllSessions(string server = ".")
        {
            var sessions = new NetBiosSessionCollection(server);
            var disconnectedSessions = 0;

            // Disconnect throws on any failure. That ends the loop with earlier sessions already
            // closed and the count lost.
            foreach (var session in sessions)
            {
                session.Disconnect();
                ++disconnectedSessions;
            }

            return disconnectedSessions;
        }

        /// <summary>
        /// Disconnects all sessions of a specified user.
        /// </summary>
        /// <param name="username">The username which sessions will be closed.</param>
        /// <returns>The number of disconnected sessions.</returns>
        public static int DisconnectAllSessionsForUsername(string username) => DisconnectAllSessionsForUsername(".", username);
        /// <summary>
        /// Disconnects all sessions of a specified user on the specified server.
        /// </summary>
        /// <param name="server">The server where the sessions are instantiated.</param>
        /// <param name="username">The username which sessions will be closed.</param>
        /// <returns>The number of disconnected sessions.</returns>
        public static int DisconnectAllSessionsForUsername(string server, string username)
        {
            var sessions = new NetBiosSessionCollection(server);
            var disconnectedSessions = 0;

            foreach (var session in sessions)
            {
                // The match is ordinal and case-insensitive. A session with a null username
                // matches only when the requested username is also null.
                if (string.Equals(session.Username, username, StringComparison.OrdinalIgnoreCase))
                {
                    session.Disconnect();
                    ++disconnectedSessions;
                }
            }

            return disconnectedSessions;
        }
    }
}
