using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BelleFen.Util.Extensions
{
	/// <summary>
	/// String helpers.
	/// </summary>
	public static class StringExtensions
	{
		/// <summary>
		/// string.Format that never throws for a format with more placeholders than arguments:
		/// the missing ones stay as they are written; trailing null arguments are missing ones.
		/// Without arguments the text is returned as is.
		/// </summary>
		public static string FormatWithLimits( this string format, params object[] args )
		{
			var count = args == null ? 0 : args.Length;
			while ( count > 0 && args[count - 1] == null ) {
				count--;
			}
			if ( format == null || count == 0 ) {
				return format;
			}
			return Regex.Replace( format, @"\{\{|\}\}|\{(\d+)(,[-\d\s]+)?(:[^}]*)?\}", m => {
				if ( !m.Groups[1].Success ) {
					return m.Value.Substring( 1 );
				}
				var index = int.Parse( m.Groups[1].Value, CultureInfo.InvariantCulture );
				if ( index >= count ) {
					return m.Value;
				}
				return string.Format( "{0" + m.Groups[2].Value + m.Groups[3].Value + "}", args[index] );
			} );
		}

		/// <summary>
		/// Cuts the text to at most length characters.
		/// </summary>
		public static string TrimRight( this string value, int length )
		{
			return ( value == null || value.Length <= length ) ? value : value.Substring( 0, length );
		}

		public static bool IsMultiLined( this string value )
		{
			return value != null && value.IndexOfAny( new[] { '\r', '\n' } ) >= 0;
		}

		public static string FirstLine( this string value )
		{
			if ( value == null ) {
				return null;
			}
			var index = value.IndexOfAny( new[] { '\r', '\n' } );
			return index < 0 ? value : value.Substring( 0, index );
		}

		public static bool ContainsIgnoreCase( this string value, string search )
		{
			return value.IndexOf( search, StringComparison.OrdinalIgnoreCase ) >= 0;
		}

		public static bool ContainsIgnoreCase( this IEnumerable<string> values, string value )
		{
			foreach ( var item in values ) {
				if ( string.Equals( item, value, StringComparison.OrdinalIgnoreCase ) ) {
					return true;
				}
			}
			return false;
		}

		public static string ReplaceIgnoreCase( this string value, string oldValue, string newValue )
		{
			return value.Replace( oldValue, newValue ?? string.Empty, StringComparison.OrdinalIgnoreCase );
		}

		public static string RemoveIgnoreCase( this string value, string remove )
		{
			return value.ReplaceIgnoreCase( remove, string.Empty );
		}

		/// <summary>
		/// Replaces length characters from startIndex with the new text.
		/// </summary>
		public static string ReplaceLength( this string value, int startIndex, int length, string newValue )
		{
			return value.Remove( startIndex, length ).Insert( startIndex, newValue ?? string.Empty );
		}

		/// <summary>
		/// Replaces each {Name} with the value stored under Name.
		/// </summary>
		public static string ReplaceVariables( this string value, IDictionary<string, object> variables )
		{
			foreach ( var variable in variables ) {
				value = value.ReplaceIgnoreCase( "{" + variable.Key + "}", Convert.ToString( variable.Value, CultureInfo.CurrentCulture ) );
			}
			return value;
		}

		/// <summary>
		/// The version as major.minor[.build[.revision]], leaving out the parts it doesn't have.
		/// </summary>
		public static string ToVersionString( this Version version )
		{
			return version == null ? string.Empty : version.ToString();
		}
	}
}
