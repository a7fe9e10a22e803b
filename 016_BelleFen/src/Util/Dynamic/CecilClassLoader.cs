using System;
using System.Collections.Generic;
using BelleFen.Util.Extensions;
using System.Linq;
using Mono.Cecil;
using BelleFen.SystemInformation;

namespace BelleFen.Util.Dynamic
{
	/// <summary>
	/// Used to load types that are in dynamically loaded assemblies.
	/// Does not require the assembly be loaded into the AppDomain prior
	/// to calling these methods.
	/// Uses reflection only to load type info into the host AppDomain's
	/// assembly.
	/// </summary>
	public static class CecilClassLoader
	{
		/// <summary>
		/// Both values are read once per process, so every architecture and runtime check compares
		/// against the same process state.
		/// </summary>
		private static readonly bool m_is64bitProcess = System.Diagnostics.Process.GetCurrentProcess().Is64bitProcess();
		private static readonly FrameworkRuntime m_currentRuntime = Framework.Current.Runtime;

		/// <summary>
		/// Deferred reading means metadata is parsed only as it is touched, so files that fail the
		/// checks cost little.
		/// </summary>
		private static readonly ReaderParameters m_defaultReaderParameters= new ReaderParameters( ReadingMode.Deferred );

		/// <summary>
		/// Loads the dynamic classes.
		/// </summary>
		/// <typeparam name="T">The type of object that the loaded dynamic classes should 
		/// implement/inherit from.</typeparam>
		/// <param name="pathBase">The path base.</param>
		/// <param name="searchOption">The search option.</param>
		/// <param name="throwLoadingExceptions">if set to <c>true</c> [throw loading exceptions].</param>
		/// <returns>A list of all loaded dynamic classes.</returns>
		public static List<T> LoadDynamicClasses<T>( string pathBase, 
			System.IO.SearchOption searchOption = System.IO.SearchOption.TopDirectoryOnly,
			bool throwLoadingExceptions = true )
		{
			var files = FileSystem.Search.FindFiles( pathBase, "*.dll;*.exe", searchOption );
			var instances = new List<T>();
			foreach ( var file in files ) {
				// A name test only; any file with ".vshost." anywhere in its name is skipped,
				// whatever its contents.
				if ( file.Name.Contains( ".vshost." ) ) {
					// Older versions of .NET used this file naming extension to say that it is a debug file. Don't bother checking this.
					continue;
				}
				try {
					// Cecil reads metadata without loading the file into the AppDomain; only a
					// file that passes every check and has a matching type is loaded later.
					var ad = AssemblyDefinition.ReadAssembly( file.FullName, m_defaultReaderParameters );
					if( ad != null ) {
						// The checks signal rejection by throwing BadImageFormatException or
						// NotImplementedException, which the catches below turn into a silent skip
						// of this file.
						CheckArchitecture( ad );
						CheckRuntime( ad );
						LoadDynamicClasses<T>( file, ad, instances, throwLoadingExceptions );
					}
				}
				catch ( System.IO.FileNotFoundException ) {
					/* Not a .NET assembly, so do not attempt reading the metadata header. */
				}
				catch ( System.IO.FileLoadException ) {
					/* Assembly is already loaded into LoaderContext, or another assembly was attempted to be loaded with the same name. */
				}
				catch ( BadImageFormatException ) {
					/* The file at fileInfo isn't managed, ignore it. */
				}
				catch ( System.Security.SecurityException ) {
					/* We don't have permission to read the metadata of the file being attempted. */
				}
				catch ( NotImplementedException ) {
					/* The architecture or runtime of the assembly is not supported. */
				}
				catch ( TypeLoadException ) {
					// A type from a referenced assembly wasn't found.
				}
				catch( TypeInitializationException ) {
				}
				catch( Exception ) {
				}
			}
			// The loaded-code pass runs after the folder pass, so folder instances come first and
			// the name check keeps the later pass from duplicating them.
			AppDomainClassLoader.LoadDynamicClasses<T>( instances, throwLoadingExceptions );
			return instances;
		}

		/// <summary>
		/// Loads the dynamic classes that have an attribute applied.
		/// </summary>
		/// <typeparam name="T1">The type of the attribute.</typeparam>
		/// <typeparam name="T2">The type of object that the loaded dynamic classes should 
		/// implement/inherit from.</typeparam>
		/// <param name="pathBase">The path base.</param>
		/// <param name="searchOption">The search option.</param>
		/// <param name="throwLoadingExceptions">if set to <c>true</c> [throw loading exceptions].</param>
		/// <returns>A list of all loaded dynamic classes.</returns>
		public static List<T2> LoadDynamicClasses<T1,T2>( string pathBase,
			System.IO.SearchOption searchOption = System.IO.SearchOption.TopDirectoryOnly,
			bool throwLoadingExceptions = true ) where T1 : Attribute
		{
			var files = FileSystem.Search.FindFiles( pathBase, "*.dll;*.exe", searchOption );
			var instances = new List<T2>();
			var attributeTypeFullName = typeof( T1 ).FullName;
			foreach ( var file in files ) {
				if ( file.Name.Contains( ".vshost." ) ) {
					// Older versions of .NET used this file naming extension to say that it is a debug file. Don't bother checking this.
					continue;
				}
				try {
					var ad = AssemblyDefinition.ReadAssembly( file.FullName, m_defaultReaderParameters );
					if ( ad != null ) {
						CheckArchitecture( ad );
						CheckRuntime( ad );
						// Attributes are matched by full name, so a marker type with the same full
						// name from another assembly also counts.
						if( ad.HasCustomAttributes && ad.CustomAttributes.Any( ca => ca.AttributeType.FullName == attributeTypeFullName ) ) {
							LoadDynamicClasses<T2>( file, ad, instances, throwLoadingExceptions );
						}
					}
				}
				catch ( System.IO.FileNotFoundException ) {
					/* Not a .NET assembly, so do not attempt reading the metadata header. */
				}
				catch ( System.IO.FileLoadException ) {
					/* Assembly is already loaded into LoaderContext, or another assembly was attempted to be loaded with the same name. */
				}
				catch ( BadImageFormatException ) {
					/* The file at fileInfo isn't managed, ignore it. */
				}
				catch ( System.Security.SecurityException ) {
					/* We don't have permission to read the metadata of the file being attempted. */
				}
				catch ( NotImplementedException ) {
					/* The architecture or runtime of the assembly is not supported. */
				}
				catch ( TypeLoadException ) {
					// A type from a referenced assembly wasn't found.
				}
				catch ( TypeInitializationException ) {
				}
				catch ( Exception ) {
				}
			}
			AppDomainClassLoader.LoadDynamicClasses<T1,T2>( instances, throwLoadingExceptions );
			return instances;
		}

		/// <summary>
		/// Checks the architecture.
		/// </summary>
		/// <param name="assemblyDefinition">The assembly definition.</param>
		private static void CheckArchitecture( AssemblyDefinition assemblyDefinition )
		{
			// Pure IL assemblies run on either bitness; only mixed or native images are checked
			// against the process.
			if( !assemblyDefinition.MainModule.Attributes.HasFlag( ModuleAttributes.ILOnly ) ) {
				switch (assemblyDefinition.MainModule.Architecture) {
					/* If the assembly definition is for 64-bit processing, ignore it if we're not a 64-bit process. */
					case TargetArchitecture.AMD64:
						if (!m_is64bitProcess) {
							throw new BadImageFormatException();
						}
						break;
						/* If the assembly definition is for 32-bit use, ignore it if we are a 64-bit process. */
					case TargetArchitecture.I386:
						if (m_is64bitProcess) {
							throw new BadImageFormatException();
						}
						break;
					default:
						// Any other architecture, such as ARM or IA64, is rejected by this
						// exception, which the caller swallows.
						throw new NotImplementedException( "Target Architecture is not supported" );
				}
			}
		}

		/// <summary>
		/// Checks the runtime against the assembly definition. Throws if the assembly definition targets a higher runtime than current.
		/// </summary>
		/// <param name="assemblyDefinition">The assembly definition.</param>
		/// <exception cref="BadImageFormatException">
		/// If the assenmbly definition targets a higher runtime than current.
		/// </exception>
		/// <exception cref="NotImplementedException">
		/// The assembly definition has a runtime that we are unaware of.
		/// </exception>
		private static void CheckRuntime( AssemblyDefinition assemblyDefinition )
		{
			// An assembly is accepted when the current runtime is at least the one it targets, for
			// example a 2.0 assembly on a 4.0 runtime.
			switch (assemblyDefinition.MainModule.Runtime) {
				case TargetRuntime.Net_1_0:
					if (m_currentRuntime < FrameworkRuntime.Net_1_0) {
						throw new BadImageFormatException();
					}
					break;
				case TargetRuntime.Net_1_1:
					if (m_currentRuntime < FrameworkRuntime.Net_1_1) {
						throw new BadImageFormatException();
					}
					break;
				case TargetRuntime.Net_2_0:
					if (m_currentRuntime < FrameworkRuntime.Net_2_0) {
						throw new BadImageFormatException();
					}
					break;
				case TargetRuntime.Net_4_0:
					if (m_currentRuntime < FrameworkRuntime.Net_4_0) {
						throw new BadImageFormatException();
					}
					break;
				// A runtime value not listed here makes the assembly rejected.
				default:
					throw new NotImplementedException( "Target Runtime is not supported" );
			}
		}

		private static void LoadDynamicClasses<T>( System.IO.FileInfo fileInfo, AssemblyDefinition assemblyDefinition, List<T> instances, bool throwLoadingExceptions )
		{
			System.Reflection.Assembly asm = null;
			var tstr = typeof( T ).FullName;
			T i;
			foreach ( var module in assemblyDefinition.Modules ) {
				if( module.HasTypes ) {
					foreach ( var typeDefinition in module.Types ) {
						if ( typeDefinition.IsPublic && // Only public classes
							!typeDefinition.Attributes.HasFlag( Mono.Cecil.TypeAttributes.Abstract ) && // Can't instance an abstract class.
							DerivesFrom( typeDefinition, tstr ) && // Is of the type we are looking for.
							!instances.Any( ti => ti.GetType().FullName == typeDefinition.FullName ) // Not already loaded
						) {
							try {
								// The file is loaded into the AppDomain at most once per call, and
								// only when at least one type matches.
								if( asm == null ) {
									asm = System.Reflection.Assembly.LoadFrom( fileInfo.FullName );
								}
								i = (T)asm.CreateInstance( typeDefinition.FullName );
								instances.Add( i );
							}
							catch ( System.Reflection.ReflectionTypeLoadException ) {
								// Seems assemblies are being loaded twice. Not sure why... but they are.
							}
							catch ( Exception e ) {
								if ( throwLoadingExceptions ) {
									// The file name is added so the failing file can be
									// identified; the inner exception keeps the cause.
									throw new Exception( "Exception Loading: " + fileInfo.Name, e );
								}
							}
						}
					}
				}
			}
		}

		private static bool DerivesFrom( TypeDefinition typeDefinition, string fullName )
		{
			var current = typeDefinition;
			while ( current != null ) {
				if ( current.HasInterfaces && current.Interfaces.Any( it => it.InterfaceType.FullName == fullName ) ) {
					return true;
				}
				if ( current.BaseType == null ) {
					return false;
				}
				if ( current.BaseType.FullName == fullName ) {
					return true;
				}
				try {
					current = current.BaseType.Resolve();
				}
				catch ( AssemblyResolutionException ) {
					return false;
				}
			}
			return false;
		}
	}
}
