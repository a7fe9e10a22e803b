using System;
using System.Runtime.InteropServices;
using System.Security;

namespace BelleFen.Util.Cryptography
{
	/// <summary>
	/// Secure string helpers.
	/// </summary>
	public static class Strings
	{
		/// <summary>
		/// Copies the text into a read-only SecureString; null gives an empty one.
		/// </summary>
		public static SecureString CreateSecureString( string value )
		{
			var result = new SecureString();
			foreach ( var c in value ?? string.Empty ) {
				result.AppendChar( c );
			}
			result.MakeReadOnly();
			return result;
		}
	
		/// <summary>
		/// Reads the text back out of a SecureString.
		/// </summary>
		public static string ToUnsecureString( this SecureString value )
		{
			if ( value == null ) {
				return null;
			}
			var pointer = Marshal.SecureStringToGlobalAllocUnicode( value );
			try {
				return Marshal.PtrToStringUni( pointer );
			}
			finally {
				Marshal.ZeroFreeGlobalAllocUnicode( pointer );
			}
		}
	}
}
