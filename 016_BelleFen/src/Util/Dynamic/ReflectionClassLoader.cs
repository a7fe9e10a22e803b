using System;
using System.Collections.Generic;
using System.Linq;
using BelleFen.Util.Extensions;

namespace BelleFen.Util.Dynamic
{
	/// <summary>
	/// Used to load types that are in dynamically loaded assemblies.
	/// Does not require the assembly be loaded into the AppDomain prior
	/// to calling these methods.
	/// Uses reflection only to load type info into the host AppDomain's
	/// assembly.
	/// </summary>
	public static class ReflectionClassLoader
	{
		/// <summary>
		/// Loads the dynamic classes.
		/// </summary>
		/// <typeparam name="T">The type of object that the loaded dynamic classes should 
		/// implement/inherit from.</typeparam>
		/// <param name="pathBase">The path base.</param>
		/// <param name="searchOption">The search option.</param>
		/// <param name="throwTypeLoadException">if set to <c>true</c> [throw type load exception].</param>
		/// <returns>A list of all loaded dynamic classes.</returns>
		public static List<T> LoadDynamicClasses<T>( string pathBase, 
			System.IO.SearchOption searchOption = System.IO.SearchOption.TopDirectoryOnly,
			bool throwTypeLoadException = true )
		{
			var instances = new List<T>();
			var files = FileSystem.Search.FindFiles( pathBase, "*.dll;*.exe", searchOption );
			System.Reflection.Assembly asm;
			foreach ( var file in files ) {
				if (file.Name.Contains(".vshost.")) {
					// Older versions of .NET used this file naming extension to say that it is a debug file. Don't bother checking this.
					continue;
				}
				try {
					// Each file is loaded into the AppDomain before any filtering, so non-matching
					// assemblies stay loaded for the life of the domain.
					asm = System.Reflection.Assembly.LoadFrom( file.FullName );
					LoadDynamicClasses<T>( file, asm, instances, throwTypeLoadException );
				}
				catch ( BadImageFormatException ) {
					/* Native Assemblies will throw this exception */
				}
				catch ( System.IO.FileLoadException ) {
					/* Managed/Native C++/CLI will match this criteria */
				}
				catch ( System.Security.SecurityException ) {
					/* Can't find permission, so pass over it. */
				}
				catch ( NotImplementedException ) {
					/* Tenative, as DebugableAssembly failed with this exception. */
				}
			}
			AppDomainClassLoader.LoadDynamicClasses<T>( instances, throwTypeLoadException );
			return instances;
		}

		/// <summary>
		/// Loads the dynamic classes that have an attribute applied.
		/// </summary>
		/// <typeparam name="T1">The type of the attribute.</typeparam>
		/// <typeparam name="T2">The type of object that the loaded dynamic classes should implement/inherit from.</typeparam>
		/// <param name="pathBase">The path base.</param>
		/// <param name="searchOption">The search option.</param>
		/// <param name="throwTypeLoadException">if set to <c>true</c> [throw type load exception].</param>
		/// <returns>A list of all loaded dynamic classes.</returns>
		public static List<T2> LoadDynamicClasses<T1, T2>( string pathBase,
			System.IO.SearchOption searchOption = System.IO.SearchOption.TopDirectoryOnly,
			bool throwTypeLoadException = true ) where T1 : Attribute
		{
			var instances = new List<T2>();
			var files = FileSystem.Search.FindFiles( pathBase, "*.dll;*.exe", searchOption );
			System.Reflection.Assembly asm;
			foreach ( var file in files ) {
				if (file.Name.Contains(".vshost.")) {
					// Older versions of .NET used this file naming extension to say that it is a debug file. Don't bother checking this.
					continue;
				}
				try {
					asm = System.Reflection.Assembly.LoadFrom( file.FullName );
					// The marker is checked only after loading, so unmarked files are still
					// loaded.
					if ( asm.HasAttribute<T1>() ) {
						LoadDynamicClasses<T2>( file, asm, instances, throwTypeLoadException );
					}
				}
				catch ( BadImageFormatException ) {
					/* Native Assemblies will throw this exception */
				}
				catch ( System.IO.FileLoadException ) {
					/* Managed/Native C++/CLI will match this criteria */
				}
				catch ( System.Security.SecurityException ) {
					/* Can't find permission, so pass over it. */
				}
				catch ( NotImplementedException ) {
					/* Tenative, as DebugableAssembly failed with this exception. */
				}
			}
			// The marker-filtered pass over loaded code also reaches every file loaded by the loop
			// above.
			AppDomainClassLoader.LoadDynamicClasses<T1,T2>( instances, throwTypeLoadException );
			return instances;
		}

		/// <summary>
		/// Loads the dynamic classes.
		/// </summary>
		/// <typeparam name="T">The type of object that the loaded dynamic classes should 
		/// implement/inherit from.</typeparam>
		/// <param name="fileInfo">The file info object that the assembly was read from.</param>
		/// <param name="assembly">The assembly.</param>
		/// <param name="instances">The list of instances that 
		/// will have any dynamically loaded classes appended.</param>
		/// <param name="throwTypeLoadException">if set to <c>true</c> [throw type load exception].</param>
		private static void LoadDynamicClasses<T>( System.IO.FileInfo fileInfo, System.Reflection.Assembly assembly, 
			List<T> instances, bool throwTypeLoadException )
		{
			try {
				var types = GetLoadableTypes( assembly );
				var tstr = typeof( T ).FullName;
				T classInstance;
				foreach ( var type in types ) {
					if ( type.IsPublic &&  // Only public classes
						!type.Attributes.HasFlag( System.Reflection.TypeAttributes.Abstract ) && // Can't create an instance of an abstact class
						typeof( T ).IsAssignableFrom( type ) && // Needs to be of the same type.
						!instances.Any( i => ( i.GetType().FullName == type.FullName ) )	// Not already loaded
						) {
						try {
							// A class whose constructor fails or that has no public parameterless
							// constructor is skipped and the scan continues.
							classInstance = (T)assembly.CreateInstance( type.FullName );
							instances.Add( classInstance );
						}
						catch ( System.Reflection.ReflectionTypeLoadException ) {
							// Seems assemblies are being loaded twice. Not sure why... but they are.
						}
						catch ( System.Reflection.TargetInvocationException ) {
							/* Constructor failed; continue to next potential derived class... */
						}
						catch ( MissingMethodException ) {
							/* No public parameterless constructor; continue to next potential derived class... */
						}
						catch ( TypeLoadException ) {
							// When false, a class whose type cannot be loaded is dropped and the
							// scan continues with the next type.
							if ( throwTypeLoadException ) {
								throw;
							}
						}
					}
				}
			}
			catch ( System.Reflection.ReflectionTypeLoadException ) {
				/* Continue to next potential derived class... */
			}
		}

		/// <summary>
		/// The types of the assembly; when some of them fail to load, the ones that did load.
		/// </summary>
		internal static Type[] GetLoadableTypes( System.Reflection.Assembly assembly )
		{
			try {
				return assembly.GetTypes();
			}
			catch ( System.Reflection.ReflectionTypeLoadException ex ) {
				return ex.Types.Where( t => t != null ).ToArray();
			}
		}
	}
}
