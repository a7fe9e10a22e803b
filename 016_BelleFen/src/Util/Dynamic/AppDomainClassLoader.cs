using System;
using System.Collections.Generic;
using System.Linq;
using BelleFen.Util.Extensions;

namespace BelleFen.Util.Dynamic
{
	/// <summary>
	/// Provides access to the DynamicClassLoader from the AppDomain perspective.
	/// </summary>
	internal static class AppDomainClassLoader
	{
		/// <summary>
		/// Loads the dynamic classes.
		/// </summary>
		/// <typeparam name="T">The type of object that the loaded dynamic classes should implement/inherit from.</typeparam>
		/// <param name="instances">The list of instances that will have any dynamically loaded classes appended.</param>
		/// <param name="throwTypeLoadException">if set to <c>true</c> [throw type load exception].</param>
		public static void LoadDynamicClasses<T>( List<T> instances, bool throwTypeLoadException = true )
		{
			// Each call scans every assembly currently loaded in the AppDomain, so the result
			// depends on what has been loaded before the call, including any assembly loaded by
			// LoadFrom in the folder scan just before.
			var assemblies = AppDomain.CurrentDomain.GetAssemblies();
			foreach ( var assembly in assemblies ) {
				try {
					// Only the four exception types below are skipped per assembly; anything else,
					// including a rethrown creation failure, ends the whole scan.
					LoadDynamicClasses( assembly, instances, throwTypeLoadException );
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
		}

		/// <summary>
		/// Loads the dynamic classes that have a specific attribute applied.
		/// </summary>
		/// <typeparam name="T1">The type of the attribute.</typeparam>
		/// <typeparam name="T2">The type of object that the loaded dynamic classes should implement/inherit from.</typeparam>
		/// <param name="instances">The list of instances that will have any dynamically loaded classes appended.</param>
		/// <param name="throwTypeLoadException">if set to <c>true</c> [throw type load exception].</param>
		public static void LoadDynamicClasses<T1, T2>( List<T2> instances, bool throwTypeLoadException = true ) where T1 : Attribute
		{
			var assemblies = AppDomain.CurrentDomain.GetAssemblies();
			foreach ( var assembly in assemblies ) {
				try {
					// The marker is checked on the assembly itself, not on each type, so every
					// matching type in an unmarked assembly is passed over.
					if ( assembly.HasAttribute<T1>() ) {
						LoadDynamicClasses( assembly, instances, throwTypeLoadException );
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
		}

		/// <summary>
		/// Loads the dynamic classes.
		/// </summary>
		/// <typeparam name="T">The type of object that the loaded dynamic classes should implement/inherit from.</typeparam>
		/// <param name="assembly">The assembly.</param>
		/// <param name="instances">The list of instances that will have any dynamically loaded classes appended.</param>
		/// <param name="throwTypeLoadException">if set to <c>true</c> [throw type load exception].</param>
		private static void LoadDynamicClasses<T>( System.Reflection.Assembly assembly, List<T> instances, bool throwTypeLoadException )
		{
			try {
				var types = ReflectionClassLoader.GetLoadableTypes( assembly );
				var tstr = typeof( T ).FullName;
				T classInstance;
				foreach ( var type in types ) {
					// The duplicate check compares full type names, so a class already in the list
					// from a folder scan is not created a second time even though it comes from a
					// different Assembly object.
					if ( type.IsPublic &&  // Only public classes
						 !instances.Any( i => ( i.GetType().FullName == type.FullName ) ) &&	// Not already loaded
						 !type.Attributes.HasFlag( System.Reflection.TypeAttributes.Abstract ) && // Can't create an instance of an abstact class
						 typeof( T ).IsAssignableFrom( type ) // Needs to be of the same type.
						) {
						try {
							// CreateInstance uses the public parameterless constructor; a class
							// without one fails here and is skipped or rethrown per
							// throwTypeLoadException.
							classInstance = (T)assembly.CreateInstance( type.FullName );
							instances.Add( classInstance );
						}
						catch {
							if ( throwTypeLoadException ) {
								// With the flag set, any creation failure escapes this method,
								// since only ReflectionTypeLoadException is caught outside.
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
	}
}
