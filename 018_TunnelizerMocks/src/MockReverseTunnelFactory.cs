/*
 * Blocks for two seconds, then builds a mock tunnel from the local endpoint and only the proxy
 * configuration's Host.
 */
namespace Tunnelizer.Mocks
{
    using System.Threading;
    using Tunnelizer.Core;

    public class MockReverseTunnelFactory : IReverseTunnelFactory
    {
        public MockReverseTunnelFactory()
        {
        }

        public ReverseTunnel Create(string localHostname, int localPortNumber, ProxyServerConfiguration proxyServer)
        {
            Thread.Sleep(2000);
            return new MockReverseTunnel(localHostname, localPortNumber, proxyServer.Host);
        }
    }
}
