namespace BelleFen.Application
{
	/// <summary>
	/// Outcome of the check made while connecting to the Zander server at start, handed to
	/// ApplicationBase.OnConnectCheck.
	/// </summary>
	public enum ConnectCheckResults
	{
		/// <summary>No server could be reached and no grace period applies.</summary>
		NoConnection = 1,
		/// <summary>No server could be reached; the last connection is within the grace period.</summary>
		NoConnection_InGrace = 2,
		/// <summary>No server could be reached and the grace period has run out.</summary>
		NoConnection_GraceExpired = 3,
		/// <summary>Connected to a server outside the local networks.</summary>
		RoutedConnection = 4,
		/// <summary>Connected to a server on a local (internal) network.</summary>
		InternalIPDetectedCurrent = 5,
	}
}
