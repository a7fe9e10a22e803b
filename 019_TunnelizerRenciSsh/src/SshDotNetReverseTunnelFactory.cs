/*
 * Opens an SSH connection to a proxy server with password authentication and asks that server to
 * listen on a port of its own choosing, forwarding each connection it accepts back to a local host
 * and port. Once the port is started, the connected client and the forwarded port are handed to a
 * SshDotNotReverseTunnel, which owns them from then on.
 */
using System;
using System.Linq;
using System.Net;
using Renci.SshNet;
using Renci.SshNet.Common;
using Tunnelizer.Core;

namespace Tunnelizer.RenciSsh
{
    public class SshDotNetReverseTunnelFactory : IReverseTunnelFactory
    {
        /// <summary>
        /// Port 0 asks the SSH server to pick the listening port itself; the number it chose is
        /// read back from BoundPort after Start.
        /// </summary>
        private const uint boundPortNumber = 0;
        /// <summary>
        /// The server-side listener is requested on all interfaces.
        /// </summary>
        static readonly IPAddress boundHostAddress = IPAddress.Any;

        public ReverseTunnel Create(string localHostname, int localPortNumber, ProxyServerConfiguration proxyServer)
        {
            string remoteHost = proxyServer.Host;
            int remotePortNumber = proxyServer.PortNumber;
            string username = proxyServer.Username;
            string password = proxyServer.Password;

            var passwordAuthenticationMethod = new PasswordAuthenticationMethod(username, password);
            var connectionInfo = new ConnectionInfo(remoteHost, remotePortNumber, username, passwordAuthenticationMethod);

            // Resolved before any connection is made, so a host name that cannot be resolved fails
            // before an SSH session exists.
            IPAddress localIPAddress = GetIpAddressFromHostName(localHostname);
            var port = new ForwardedPortRemote(boundHostAddress, boundPortNumber, localIPAddress, (uint)localPortNumber);

            var client = new SshClient(connectionInfo);
            try
            {
                client.Connect();
                client.AddForwardedPort(port);

                port.Exception += (sender, e) => { };
                port.RequestReceived += (sender, e) => { };
                port.Start();
            }
            catch
            {
                // If connecting, registering or starting the port fails, the client is disposed so
                // no open session is left behind, and the original exception is rethrown
                // unchanged.
                client.Dispose();
                throw;
            }

            // Read only after Start; for example, a request for port 0 comes back as whatever port
            // the server allocated, and that number becomes the tunnel's RemotePortNumber.
            uint boundPort = port.BoundPort;

            var reverseTunnel = new SshDotNotReverseTunnel(localHostname, localPortNumber, remoteHost, (int)boundPort, port, client);
            return reverseTunnel;
        }

        private IPAddress GetIpAddressFromHostName(string hostname)
        {
            var ipAddresses = Dns.GetHostAddresses(hostname);
            // Only the first resolved address is used; an empty result becomes an
            // ArgumentException that names the host.
            if (!ipAddresses.Any())
            {
                throw new ArgumentException("Unable to resolve host name: " + hostname);
            }

            return ipAddresses[0];
        }
    }
}
