namespace BelleFen.Application.Zander
{
    using BelleFen.Util.Extensions;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Manages the auto-discovery process until connection.
    /// </summary>
    public static class Discovery
    {
        #region Constants

        /// <summary>
        /// The packet prefix for the client.
        /// </summary>
        public const string c_packetPrefix_Client = "ZanderDiscovery@";

        /// <summary>
        /// The packet prefix for the server.
        /// </summary>
        public const string c_packetPrefix_Server = "ZanderDiscovery|";

        /// <summary>
        /// The port to use for discovery.
        /// </summary>
        public const Int32 c_discoveryPort = 9503;

        #endregion

        #region Discovery Methods

        /// <summary>
        /// Automatically discovers Zander servers.
        /// </summary>
        /// <returns>The servers found.</returns>
        public static IEnumerable<IPAddress> AutoDiscover()
        {
            // Create our IP Address result list.
            List<IPAddress> ipAddressList = new();

            // Create our socket.
            Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            try
            {
                // Set the socket parameters.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                socket.ReceiveTimeout = 500;

                // Create our endpoint.
                IPEndPoint endpoint = new(IPAddress.Any, c_discoveryPort);

                // Bind to our endpoint.
                Stopwatch stopwatch = Stopwatch.StartNew();
                do
                {
                    try
                    {
                        socket.Bind(endpoint);
                    }
                    catch (Exception)
                    {
                        if (stopwatch.Elapsed >= TimeSpan.FromSeconds(5.0))
                            throw;
                        Thread.Sleep(1000);
                    }
                }
                while (!socket.IsBound);

                // Announce the process.
                _ = AnnounceClient();

                // Receive packets until the timeout ends the loop.
                while (true)
                {
                    // Set up a receive buffer.
                    byte[] receiveBuffer = new byte[8192];

                    // Receive a packet.
                    Int32 received = socket.Receive(receiveBuffer, SocketFlags.None);

                    // Check if we received anything.
                    if (received != 0)
                    {
                        // Resize.
                        Array.Resize(ref receiveBuffer, received);

                        // Convert to a string.
                        String packet = Encoding.Unicode.GetString(receiveBuffer);

                        // Check if the packet is from the server.
                        if (packet.StartsWith(c_packetPrefix_Server))
                            ipAddressList.Add(GetRemoteAddress(packet));
                        else if (!packet.StartsWith(c_packetPrefix_Client))
                            continue;
                    }
                }
            }
            catch (SocketException) when (socket.IsBound) { } // A receive timeout ends the discovery.
            finally
            {
                socket.Close();
            }

            return ipAddressList;
        }

        /// <summary>
        /// Announces the client over the network.
        /// </summary>
        /// <returns>The number of times the client was announced.</returns>
        public static Int32 AnnounceClient()
        {
            return Broadcast(c_packetPrefix_Client);
        }

        /// <summary>
        /// Announces the server over the network.
        /// </summary>
        /// <returns>The number of times the server was announced.</returns>
        public static Int32 AnnounceServer()
        {
            return Broadcast(c_packetPrefix_Server);
        }

        /// <summary>
        /// Gets the remote address of the incoming packet.
        /// </summary>
        /// <param name="packet">The received packet string.</param>
        /// <returns>The remote <see cref="IPAddress"/> or <see cref="IPAddress.None"/> if it couldn't be determined.</returns>
        public static IPAddress GetRemoteAddress(String packet)
        {
            String ip = packet.Replace(c_packetPrefix_Client, String.Empty).Replace(c_packetPrefix_Server, String.Empty);
            IPAddress ipAddress = IPAddress.None;
            if (IPAddress.TryParse(ip, out ipAddress))
                return ipAddress;
            else return IPAddress.None;
        }

        /// <summary>
        /// Broadcasts zander packets.
        /// </summary>
        /// <param name="packetPrefix">The packet prefix to broadcast.</param>
        /// <returns>Returns the number of devices the packet was broadcast out to.</returns>
        public static Int32 Broadcast(String packetPrefix)
        {
            // Make our socket.
            Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            try
            {
                // Set socket options.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                socket.Ttl = 1;

                // Create our list of network info.
                List<IPAddress> ipAddresses = new();

                NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface networkInterface in networkInterfaces)
                {
                    // Check if the interface is up and not a loopback.
                    if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback && networkInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        IPInterfaceProperties ipProperties = networkInterface.GetIPProperties();
                        foreach (UnicastIPAddressInformation ipInfo in ipProperties.UnicastAddresses)
                        {
                            if (ipInfo.Address != null && ipInfo.Address.AddressFamily == AddressFamily.InterNetwork && ipInfo.IPv4Mask != null)
                            {
                                IPAddress ipLocal = ipInfo.Address;
                                IPAddress ipBroadcast = ipInfo.Address.GetIPv4Broadcast(ipInfo.IPv4Mask);

                                // Check if we already broadcast to this address.
                                if (!ipAddresses.Any(ip => Object.Equals(ip, ipBroadcast)))
                                {
                                    // Set up our packet string.
                                    String packetString = String.Format("{0}{1}", packetPrefix, ipLocal);

                                    // Convert to UTF-16 bytes.
                                    Byte[] packetData = Encoding.Unicode.GetBytes(packetString);

                                    // Create our endpoint.
                                    IPEndPoint ipEndpoint = new(ipBroadcast, c_discoveryPort);

                                    // Broadcast
                                    _ = socket.SendTo(packetData, packetData.Length, SocketFlags.None, ipEndpoint);

                                    // Add to our broadcast list.
                                    ipAddresses.Add(ipBroadcast);
                                }
                            }
                        }
                    }
                }

                // Return it.
                return ipAddresses.Count;
            }
            finally
            {
                socket.Close();
            }
        }

        #endregion
    }
}
