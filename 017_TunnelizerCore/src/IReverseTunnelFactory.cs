/*
 * Builds a reverse tunnel for a local host and port through a proxy.
 */
namespace Tunnelizer.Core
{
	public interface IReverseTunnelFactory
	{
		ReverseTunnel Create(string localHostname, int localPortNumber, ProxyServerConfiguration proxyServer);
	}
}
