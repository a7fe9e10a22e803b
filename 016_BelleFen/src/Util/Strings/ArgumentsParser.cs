using System.Collections.Generic;
using System.Text;

namespace BelleFen.Util.Strings
{
	/// <summary>
	/// Splits a command line into its arguments.
	/// </summary>
	public static class ArgumentsParser
	{
		/// <summary>
		/// Splits at white space outside double quotes; the quotes themselves are dropped.
		/// </summary>
		public static string[] Split( string commandLine )
		{
			var result = new List<string>();
			var current = new StringBuilder();
			bool quoted = false, hasArgument = false;
			foreach ( var c in commandLine ) {
				if ( c == '"' ) {
					quoted = !quoted;
					hasArgument = true;
				} else if ( char.IsWhiteSpace( c ) && !quoted ) {
					if ( hasArgument ) {
						result.Add( current.ToString() );
						current.Clear();
						hasArgument = false;
					}
				} else {
					current.Append( c );
					hasArgument = true;
				}
			}
			if ( hasArgument ) {
				result.Add( current.ToString() );
			}
			return result.ToArray();
		}
	}
}
