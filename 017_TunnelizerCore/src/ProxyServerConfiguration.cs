namespace Tunnelizer.Core
{
	/// <summary>
	/// Proxy host, port and login handed to the tunnel factory with each request.
	/// </summary>
	public class ProxyServerConfiguration
	{
		public ProxyServerConfiguration()
		{
		}

		public string Host { get; set; }
		public int PortNumber { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
	}
}
