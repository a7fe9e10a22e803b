using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace BelleFen.SystemInformation.Networking
{
    /// <summary>
    /// Represents a NETBIOS session information
    /// </summary>
    [DataContract]
    public class NetBiosSession
    {
        /// <summary>
        /// The server from which we are retrieving the session information.
        /// </summary>
        [DataMember]
        private readonly string m_server;
        /// <summary>
        /// The computer name associated with the session.
        /// </summary>
        [DataMember]
        private readonly string m_computerName;
        /// <summary>
        /// The user name for the session.
        /// </summary>
        [DataMember]
        private readonly string m_username;
        /// <summary>
        /// The type of client that has the session open.
        /// </summary>
        [DataMember]
        private readonly string m_clientType;
        /// <summary>
        /// The transport used to communicate with the clients.
        /// </summary>
        [DataMember]
        private readonly string m_transportName;
        /// <summary>
        /// The length of time that the session has been established.
        /// </summary>
        [DataMember]
        private readonly TimeSpan m_active;
        /// <summary>
        /// The length of time that the session has been idle.
        /// </summary>
        [DataMember]
        private readonly TimeSpan m_idle;
        /// <summary>
        /// The number of resources currently opened in the session.
        /// </summary>
        [DataMember]
        private readonly uint m_resourcesOpen;

        /// <summary>
        /// Instantiates a new <see cref="NetBiosSession"/> for the given server from the given information.
        /// </summary>
        /// <param name="server">The server where the network session is active.</param>
        /// <param name="sessionInfo">The <see cref="NetBiosSessionCollection.SESSION_INFO_502"/> object with session information.</param>
        internal NetBiosSession(string server, NetBiosSessionCollection.SESSION_INFO_502 sessionInfo)
        {
            // The server is kept so that Disconnect targets the same server the session was read
            // from. Null means the local computer.
            m_server = server;
            m_computerName = sessionInfo.sesi502_cname;
            m_username = sessionInfo.sesi502_username;
            m_clientType = sessionInfo.sesi502_cltype_name;
            m_transportName = sessionInfo.sesi502_transport;
            // The API reports whole seconds. For example, 3725 becomes 1 hour, 2 minutes and 5
            // seconds.
            m_active = TimeSpan.FromSeconds(sessionInfo.sesi502_time);
            // Same unit as the active time. It is in seconds since the session was last used.
            m_idle = TimeSpan.FromSeconds(sessionInfo.sesi502_idle_time);
            m_resourcesOpen = sessionInfo.sesi502_num_opens;
        }

        /// <summary>
        /// Gets the <see cref="Environment.MachineName"/> of the client computer.
        /// </summary>
        public string ComputerName => m_computerName;

        /// <summary>
        /// Gets the username of the user where the NET BIOS session is active.
        /// </summary>
        public string Username => m_username;

        /// <summary>
        /// Gets the type of client where the NET BIOS session is active.
        /// </summary>
        public string ClientType => m_clientType;

        /// <summary>
        /// Gets name of the transport which the client is using to connect to the server.
        /// </summary>
        public string TransportName => m_transportName;

        /// <summary>
        /// Gets how long the session has been established.
        /// </summary>
        public TimeSpan Active => m_active;

        /// <summary>
        /// Gets how long the session has been idle.
        /// </summary>
        public TimeSpan Idle => m_idle;

        /// <summary>
        /// Gets how many resources currently are opened from the session.
        /// </summary>
        public uint ResourcesOpened => m_resourcesOpen;

        /// <summary>
        /// Terminates a named session between a server and a workstation.
        /// </summary>
        internal void Disconnect()
        {
            // The session is identified by client computer name and user name, as captured when it
            // was enumerated.
            var result = NetSessionDel(m_server, m_computerName, m_username);

            // If the function fails, throw the possible exceptions.
            if (result != (int)NetBiosSessionCollection.NERR.NERR_Success)
            {
                // Three codes are turned into specific exceptions. Any other failure, such as
                // ERROR_BAD_NETPATH or NERR_ClientNameNotFound, throws a Win32Exception.
                switch ((NetBiosSessionCollection.NERR)result)
                {
                    case NetBiosSessionCollection.NERR.ERROR_ACCESS_DENIED:
                        // Access denied surfaces as UnauthorizedAccessException.
                        throw new UnauthorizedAccessException();
                    case NetBiosSessionCollection.NERR.ERROR_INVALID_PARAMETER:
                        throw new ArgumentException();
                    case NetBiosSessionCollection.NERR.ERROR_NOT_ENOUGH_MEMORY:
                        throw new InsufficientMemoryException();
                    default:
                        throw new System.ComponentModel.Win32Exception(result);
                }
            }
        }

        /// <summary>
        /// Terminates a named session between a server and a workstation.
        /// </summary>
        /// <param name="servername">The server on which the session exists.</param>
        /// <param name="UncClientName">The name of the workstation whose session is to be ended.</param>
        /// <param name="username">The user name whose session is to be ended.</param>
        /// <returns>The NET_API_STATUS code of the call.</returns>
        [DllImport("NetApi32.dll", EntryPoint = "NetSessionDel", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int NetSessionDel
        (
        [In, MarshalAs(UnmanagedType.LPWStr)]string servername,
        [In, MarshalAs(UnmanagedType.LPWStr)]string UncClientName,
        [In, MarshalAs(UnmanagedType.LPWStr)]string username
        );
    }
}
