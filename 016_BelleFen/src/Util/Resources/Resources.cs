using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BelleFen.Util.Resources
{
	/// <summary>
	/// Finds embedded resources by their name below the assembly's own name, e.g.
	/// "Resources.Strings.txtHello.txt" in assembly "App" is "App.Resources.Strings.txtHello.txt".
	/// </summary>
	public static class Basic
	{
		public static bool HasResource( Assembly assembly, string name )
		{
			name = assembly.GetName().Name + "." + name;
			return assembly.GetManifestResourceNames().Any( r => string.Equals( r, name, StringComparison.OrdinalIgnoreCase ) );
		}

		/// <summary>
		/// The first loaded (non-dynamic) assembly, by full name, that holds the resource.
		/// </summary>
		public static Assembly GetResourceAssembly( string name )
		{
			foreach ( var assembly in AppDomain.CurrentDomain.GetAssemblies().Where( a => !a.IsDynamic ).OrderBy( a => a.FullName ) ) {
				if ( HasResource( assembly, name ) ) {
					return assembly;
				}
			}
			throw new ArgumentException( string.Format( "Could not find embedded resource: {0}", name ) );
		}
	}

	public static class Streams
	{
		public static Stream GetStream( string name )
		{
			return GetStream( Basic.GetResourceAssembly( name ), name );
		}

		public static Stream GetStream( Assembly assembly, string name )
		{
			var resourceName = assembly.GetManifestResourceNames().First( r => string.Equals( r, assembly.GetName().Name + "." + name, StringComparison.OrdinalIgnoreCase ) );
			return assembly.GetManifestResourceStream( resourceName );
		}
	}

	public static class Strings
	{
		/// <summary>
		/// The text of an embedded resource, read as UTF-8.
		/// </summary>
		public static string GetString( string name )
		{
			using ( var reader = new StreamReader( Streams.GetStream( name ) ) ) {
				return reader.ReadToEnd();
			}
		}
	}
}
