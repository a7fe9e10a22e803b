using System;

namespace Tunnelizer.Core
{
	/// <summary>
	/// A tunnel from a remote host to a local endpoint, with the local side fixed at construction.
	/// TunnelRequestId is set after creation to link it to its request; Presenter rebuilds a tunnel
	/// when IsConnected is false and closes it with Dispose.
	/// </summary>
	public abstract class ReverseTunnel : IDisposable
	{
		protected ReverseTunnel(string localHost, int localPortNumber, string remoteHost)
		{
			LocalHost = localHost;
			LocalPortNumber = localPortNumber;
			RemoteHost = remoteHost;
		}

		public int TunnelRequestId { get; set; }
		public string LocalHost { get; private set; }
		public int LocalPortNumber { get; private set; }
		public string RemoteHost { get; private set; }
		public abstract int RemotePortNumber { get; }
		public abstract bool IsConnected { get; }
		public abstract void Dispose();
	}
}
