/*
 * Tries a login with credentials, reporting success and whether the client is offline.
 */
namespace Gardalia.Delegates
{
	public delegate bool TryLoginDelegate(string username, string password, out bool IsOffline);
}
