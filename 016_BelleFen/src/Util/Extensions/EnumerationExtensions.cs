using System;

namespace BelleFen.Util.Extensions
{
	/// <summary>
	/// Flag tests for any enumeration, whatever its underlying type.
	/// </summary>
	public static class EnumerationExtensions
	{
		/// <summary>
		/// Compares the flag bits as unsigned 64-bit values; true when every bit of value is set.
		/// If a conversion fails, the result is false.
		/// </summary>
		public static bool HasFlag<T>( this Enum type, T value ) where T : IConvertible
		{
			try {
				var left = Convert.ToUInt64( type );
				var right = Convert.ToUInt64( value );
				return ( left & right ) == right;
			}
			catch {
				return false;
			}
		}
	}
}
