using System.Net;
using System.Net.Sockets;

namespace BelleFen.Util.Extensions
{
	/// <summary>
	/// Helpers for IP addresses.
	/// </summary>
	public static class NetworkExtensions
	{
		/// <summary>
		/// True for null and for the "any" addresses 0.0.0.0 and ::.
		/// </summary>
		public static bool IsEmpty( this IPAddress address )
		{
			return address == null || address.Equals( IPAddress.Any ) || address.Equals( IPAddress.IPv6Any );
		}

		/// <summary>
		/// The subnet broadcast address of an IPv4 address and its mask. Other families, or a
		/// missing mask, give the limited broadcast 255.255.255.255.
		/// </summary>
		public static IPAddress GetIPv4Broadcast( this IPAddress address, IPAddress mask )
		{
			if ( address.AddressFamily != AddressFamily.InterNetwork || mask == null || mask.AddressFamily != AddressFamily.InterNetwork ) {
				return IPAddress.Broadcast;
			}
			var addressBytes = address.GetAddressBytes();
			var maskBytes = mask.GetAddressBytes();
			var result = new byte[4];
			for ( int i = 0; i < 4; i++ ) {
				result[i] = (byte)( addressBytes[i] | ~maskBytes[i] );
			}
			return new IPAddress( result );
		}
	}
}
