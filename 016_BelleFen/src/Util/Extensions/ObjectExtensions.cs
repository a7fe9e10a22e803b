using System;
using System.Globalization;

namespace BelleFen.Util.Extensions
{
	/// <summary>
	/// Value conversions.
	/// </summary>
	public static class ObjectExtensions
	{
		/// <summary>
		/// Converts a value to T: as is when it already is one, from text or another
		/// convertible value otherwise; null gives default(T).
		/// </summary>
		public static T CastValue<T>( this object value )
		{
			if ( value == null || value is DBNull ) {
				return default( T );
			}
			if ( value is T ) {
				return (T)value;
			}
			var type = Nullable.GetUnderlyingType( typeof( T ) ) ?? typeof( T );
			if ( type.IsEnum ) {
				return (T)Enum.Parse( type, value.ToString(), true );
			}
			if ( type == typeof( Version ) ) {
				return (T)(object)new Version( value.ToString() );
			}
			return (T)Convert.ChangeType( value, type, CultureInfo.InvariantCulture );
		}

		/// <summary>
		/// Runs the action on the value and hands the value back, so it can be worked on inline.
		/// </summary>
		public static T With<T>( this T value, Action<T> action )
		{
			action( value );
			return value;
		}
	}
}
