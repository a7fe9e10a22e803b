/*
 * Calls to the remote service; Presenter sends the credentials on every call and lists its active
 * tunnel request ids when polling.
 */
using System.Collections.Generic;

namespace Tunnelizer.Core
{
	public interface IMobilizerService
	{
		string Authenticate(string emailAddress, string password);
		IEnumerable<TunnelRequest> GetTunnelRequests(string emailAddress, string password, int[] activeTunnelRequestIds);
		void FulfillTunnelRequest(string emailAddress, string password, ReverseTunnel tunnel);
		string GetVersion();
	}
}
