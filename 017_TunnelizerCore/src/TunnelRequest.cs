using Newtonsoft.Json;

namespace Tunnelizer.Core
{
	/// <summary>
	/// A tunnel request read from the service's JSON, with the local host and port under snake_case
	/// names and Id and ProxyServer under their property names. LocalPortNumber may be null;
	/// Presenter then uses port 80 for the tunnel.
	/// </summary>
	public class TunnelRequest
	{
		public TunnelRequest(int id, string localHost, int localPortNumber)
		{
			Id = id;
			LocalHost = localHost;
			LocalPortNumber = localPortNumber;
		}

		private TunnelRequest()
		{
		}

		public int Id { get; set; }

		[JsonProperty(PropertyName = "local_host")]
		public string LocalHost { get; set; }

		[JsonProperty(PropertyName = "local_port_number")]
		public int? LocalPortNumber { get; set; }

		public ProxyServerConfiguration ProxyServer { get; set; }
	}
}
