using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace BelleFen.Util.Extensions
{
	/// <summary>
	/// Helpers for assemblies and processes.
	/// </summary>
	public static class ReflectionExtensions
	{
		public static string GetNameString( this Assembly assembly )
		{
			return assembly.GetName().Name;
		}

		public static Version GetVersion( this Assembly assembly )
		{
			return assembly.GetName().Version;
		}

		public static bool HasAttribute<T>( this Assembly assembly ) where T : Attribute
		{
			return assembly.GetCustomAttributes( typeof( T ), false ).Any();
		}

		public static T GetAttribute<T>( this Assembly assembly ) where T : Attribute
		{
			return (T)assembly.GetCustomAttributes( typeof( T ), false ).FirstOrDefault();
		}

		/// <summary>
		/// True when the process runs 64-bit; only the current process can be asked.
		/// </summary>
		public static bool Is64bitProcess( this Process process )
		{
			if ( process.Id != Environment.ProcessId ) {
				throw new NotSupportedException( "Only the current process can be examined." );
			}
			return Environment.Is64BitProcess;
		}

		/// <summary>
		/// True when the type has a public property of that name, static or instance.
		/// </summary>
		public static bool HasProperty( this Type type, string name )
		{
			return type.GetProperty( name, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance ) != null;
		}

		/// <summary>
		/// Reads a public property (instance is null for a static one) and converts it to T.
		/// </summary>
		public static T GetPropertyValue<T>( this Type type, object instance, string name )
		{
			var property = type.GetProperty( name, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance );
			if ( property == null ) {
				throw new MissingMemberException( type.FullName, name );
			}
			return property.GetValue( instance ).CastValue<T>();
		}
	}
}
