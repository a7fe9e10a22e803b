/*
 * Wraps a live SSH session and its remote forwarded port as a ReverseTunnel, reporting the port
 * the server chose and the session's connection state.
 */
using Renci.SshNet;
using Tunnelizer.Core;

namespace Tunnelizer.RenciSsh
{
    public class SshDotNotReverseTunnel : ReverseTunnel
    {
        private ForwardedPortRemote port;
        private SshClient client;
        /// <summary>
        /// Holds the port the server actually bound, not the one that was requested.
        /// </summary>
        private int remotePortNumber;

        public SshDotNotReverseTunnel(string localHost, int localPortNumber, string remoteHost, int remotePortNumber, ForwardedPortRemote port, SshClient client)
            : base(localHost, localPortNumber, remoteHost)
        {
            this.remotePortNumber = remotePortNumber;
            this.port = port;
            this.client = client;
        }

        public override int RemotePortNumber
        {
            get { return remotePortNumber; }
        }

        public override bool IsConnected
        {
            get { return client.IsConnected; }
        }

        /// <summary>
        /// Stops the forwarded port before closing the client that carries it, since this tunnel
        /// owns both objects.
        /// </summary>
        public override void Dispose()
        {
            port.Dispose();
            client.Dispose();
        }
    }
}
