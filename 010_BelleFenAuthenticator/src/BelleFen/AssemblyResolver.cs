using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;

namespace BelleFen
{
	public static class AssemblyResolver
	{
		static private readonly string m_pathBase = AppDomain.CurrentDomain.BaseDirectory;
		static private readonly string[] m_paths = new[]
		                            	{
		                            		m_pathBase,
		                            		Path.Combine(m_pathBase, "Support"),
		                            		Path.Combine(m_pathBase, "Support_x86"),
		                            		Path.Combine(m_pathBase, "Support_x64"),
		                            	};
		static private readonly List<string> m_badFiles = new List<string>();
		static private readonly bool m_is64bitProcess = IntPtr.Size == 8;

		public static void Attach()
		{
			AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve;
			AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += ReflectionOnlyAssemblyResolve;
		}

		public static void Detach()
		{
			AppDomain.CurrentDomain.AssemblyResolve -= AssemblyResolve;
			AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= ReflectionOnlyAssemblyResolve;
		}

		static private Assembly AssemblyResolve(object sender, ResolveEventArgs e)
		{
			return ResolveAssembly(e, reflectionOnly: false);
		}

		static private Assembly ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs e)
		{
			return ResolveAssembly(e, reflectionOnly: true);
		}

		static private Assembly ResolveAssembly(ResolveEventArgs e, bool reflectionOnly)
		{
			var name = e.Name;

			if (name.Contains(','))
			{
				name = name.Split(',')[0].Trim();
			}

			var assemblies = reflectionOnly ? AppDomain.CurrentDomain.ReflectionOnlyGetAssemblies() : AppDomain.CurrentDomain.GetAssemblies();
			//Check if the assembly is already loaded in the AppDomain
			foreach (var assembly in assemblies)
			{
				var checkName = assembly.GetNameString();
				if (string.Equals(checkName, name, StringComparison.CurrentCultureIgnoreCase))
				{
					return assembly;
				}
			}

			var searchPatterns = new[]
				               	{
				               		string.Format("{0}*.dll;{0}*.exe;", name),
				               		"*.dll;*.exe"
				               	};

			//Search the file system
			foreach (var searchPattern in searchPatterns)
			{
				foreach (var path in m_paths)
				{
					if (Directory.Exists(path))
					{
						var files = Search.FindFilesFast(path, searchPattern, SearchOption.TopDirectoryOnly);
						foreach (var file in files)
						{
							try
							{
								lock (m_badFiles)
								{
									if (m_badFiles.Contains(file.FullName))
									{
										continue;
									}
								}
								if (reflectionOnly)
								{
									var assembly = Assembly.ReflectionOnlyLoadFrom(file.FullName);
									if (CheckAssemblyForLoad(assembly, name))
									{
										return assembly;
									}
								}
								else
								{
									var assembly = Assembly.LoadFrom(file.FullName);
									if (CheckAssemblyForLoad(assembly, name))
									{
										return assembly;
									}
								}
							}
							catch (BadImageFormatException)
							{
								lock (m_badFiles)
								{
									if (!m_badFiles.Contains(file.FullName))
									{
										m_badFiles.Add(file.FullName);
									}
								}
								continue;
							}
							catch (FileLoadException)
							{
								continue;
							}
							catch (FileNotFoundException)
							{
								continue;
							}
							catch (TypeLoadException)
							{
								continue;
							}
							catch (SecurityException)
							{
								continue;
							}
							catch (Exception)
							{
#if DEBUG
								Debugger.Break();
#endif
							}
						}
					}
				}
			}

			try
			{
				#region Resource loading
				{
					var name2 = "Resources.Libraries." + name + (m_is64bitProcess ? ".x64" : ".x86") + ".dll";
					if (Basic.HasResource(name2))
					{
						var assembly = Assemblies.GetAssembly(name2, reflectionOnly);
						if (CheckAssemblyForLoad(assembly, name))
						{
							return assembly;
						}
					}
				}
				#endregion
			}
			catch (Exception)
			{
#if DEBUG
				Debugger.Break();
#endif
			}
			try
			{
				#region Basic resource loading
				{
					var name2 = "Resources.Libraries." + name + ".dll";
					if (Basic.HasResource(name2))
					{
						//If we have the assembly as a resource embedded, we return it
						var assembly = Assemblies.GetAssembly(name2, reflectionOnly);
						if (CheckAssemblyForLoad(assembly, name))
						{
							return assembly;
						}
					}
				}
				#endregion
			}
			catch (Exception)
			{
#if DEBUG
				Debugger.Break();
#endif
			}

			return null;
		}

		static private bool CheckAssemblyForLoad(Assembly assembly, string name)
		{
			var result = false;
			var assemblyName = assembly.GetName();
			if (string.Equals(assemblyName.Name, name, StringComparison.CurrentCultureIgnoreCase))
			{
				result = true;

				//Check the process architecture
				if (!assembly.ReflectionOnly)
				{
					switch (assemblyName.ProcessorArchitecture)
					{
						case ProcessorArchitecture.MSIL:
							//This will run under either x86 or x64
							break;
						case ProcessorArchitecture.Amd64:
							//Do not use a 64 bit library under a 32 bit process
							result = m_is64bitProcess;
							break;
						case ProcessorArchitecture.X86:
							//Do not use a 32 bit library under a 64 bit process
							result = !m_is64bitProcess;
							break;
						default:
							//The assembly is for another or an unknown platform
							result = false;
							break;
					}
				}
			}
			return result;
		}

		static private bool HasFlag<T>(this Enum type, T value) where T : IConvertible
		{
			try
			{
				var typeValue = Convert.ToUInt64(type);
				var valueValue = Convert.ToUInt64(value);
				return (typeValue & valueValue) == valueValue;
			}
			catch
			{
				return false;
			}
		}

		static private bool IsReparsePoint(this DirectoryInfo directoryInfo)
		{
			return directoryInfo.Attributes.HasFlag(FileAttributes.ReparsePoint);
		}

		static private string GetNameString(this Assembly assembly)
		{
			return assembly.GetName().Name;
		}

		static private bool HasResource(this Assembly assembly, string name)
		{
			name = assembly.GetNameString() + "." + name;
			var sourceNames = assembly.GetManifestResourceNames();

			foreach (var sourceName in sourceNames)
			{
				if (string.Equals(sourceName, name, StringComparison.CurrentCultureIgnoreCase))
				{
					return true;
				}
			}

			return false;
		}

		static private Stream GetResourceStream(this Assembly assembly, string name)
		{
			var assemblyName = GetNameString(assembly);
			if (!name.StartsWith(assemblyName, StringComparison.CurrentCultureIgnoreCase))
			{
				name = assemblyName + "." + name;
			}
			return assembly.GetManifestResourceStream(name);
		}

		static private class Search
		{
			public static List<FileInfo> FindFiles(string path, string searchPattern, SearchOption searchOption = SearchOption.AllDirectories)
			{
				var directoryInfo = new DirectoryInfo(path);
				return FindFiles(directoryInfo, searchPattern, searchOption);
			}

			public static List<FileInfo> FindFiles(DirectoryInfo directoryInfo, string searchPattern, SearchOption searchOption = SearchOption.AllDirectories)
			{
				var searchPatterns = searchPattern.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

				var result = new List<FileInfo>();

				foreach (var searchPatternCurrent in searchPatterns)
				{
					var fileInfos = directoryInfo.GetFiles(searchPatternCurrent, SearchOption.TopDirectoryOnly);
					foreach (var fileInfo in fileInfos)
					{
						if (!result.Any(r => r.FullName == fileInfo.FullName))
						{
							result.Add(fileInfo);
						}
					}
				}

				if (searchOption == SearchOption.AllDirectories && !directoryInfo.IsReparsePoint())
				{
					var directories = directoryInfo.GetDirectories("*", SearchOption.TopDirectoryOnly);
					foreach (var directory in directories)
					{
						var fileInfos = FindFiles(directory, searchPattern, searchOption);
						foreach (var fileInfo in fileInfos)
						{
							if (!result.Any(r => r.FullName == fileInfo.FullName))
							{
								result.Add(fileInfo);
							}
						}
					}
				}

				result.Sort((f1, f2) => f1.FullName.CompareTo(f2.FullName));

				return result;
			}

			public static IEnumerable<FileInfo> FindFilesFast(string path, string searchPattern, SearchOption searchOption = SearchOption.AllDirectories)
			{
				var searchPatterns = searchPattern.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				var searchPatternCount = searchPatterns.Length;

				var pending = new Queue<DirectoryInfo>();
				var pathInfo = new DirectoryInfo(path);
				for (var searchPatternIndex = 0; searchPatternIndex < searchPatternCount; searchPatternIndex++)
				{
					var searchPatternCurrent = searchPatterns[searchPatternIndex];
					pending.Enqueue(pathInfo);

					while (pending.Count != 0)
					{
						var pathCurrentInfo = pending.Dequeue();
						if ((pathCurrentInfo.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
						{
							continue;
						}

						var fileInfos = pathCurrentInfo.GetFiles(searchPatternCurrent);
						var fileInfosCount = fileInfos.Length;
						for (var fileInfoIndex = 0; fileInfoIndex < fileInfosCount; fileInfoIndex++)
						{
							yield return fileInfos[fileInfoIndex];
						}

						if (searchOption == SearchOption.AllDirectories)
						{
							var directories = pathCurrentInfo.GetDirectories();
							for (int i = 0, l = directories.Length; i < l; i++)
							{
								pending.Enqueue(directories[i]);
							}
						}
					}
				}
			}
		}

		static private class Basic
		{
			static public bool HasResource(string name)
			{
				var assemblies = AppDomain.CurrentDomain.GetAssemblies();
				foreach (var assembly in assemblies)
				{
					if (HasResource(assembly, name)) return true;
				}
				return false;
			}

			static public bool HasResource(Assembly assembly, string name)
			{
				return assembly.HasResource(name);
			}

			static public Assembly GetResourceAssembly(string name)
			{
				var assemblies = AppDomain.CurrentDomain.GetAssemblies().OrderBy(a => a.FullName);
				foreach (var assembly in assemblies)
				{
					bool isDynamicAssembly = false;
					if (assembly.ManifestModule is System.Reflection.Emit.ModuleBuilder)
						isDynamicAssembly = ((System.Reflection.Emit.ModuleBuilder)assembly.ManifestModule).IsTransient();

					if (isDynamicAssembly != true && HasResource(assembly, name)) return assembly;
				}
				throw new ArgumentException(string.Format("Could not find embedded resource: {0}", name));
			}
		}

		static private class Streams
		{
			static public Stream GetStream(string name)
			{
				var assembly = Basic.GetResourceAssembly(name);
				return GetStream(assembly, name);
			}

			static public Stream GetStream(Assembly assembly, string name)
			{
				return assembly.GetResourceStream(name);
			}
		}

		static private class Assemblies
		{
			static public Assembly GetAssembly(string name, bool reflectionOnly = false)
			{
				var assembly = Basic.GetResourceAssembly(name);
				return GetAssembly(assembly, name, reflectionOnly);
			}

			static public Assembly GetAssembly(Assembly assembly, string name, bool reflectionOnly = false)
			{
				using (var stream = Streams.GetStream(assembly, name))
				{
					//Get the length of the file
					var length = (int)stream.Length;

					//Read the bytes from the stream
					var bytes = new byte[0];
					Array.Resize(ref bytes, length);
					stream.Read(bytes, 0, length);

					//Load the assembly
					return reflectionOnly ? Assembly.ReflectionOnlyLoad(bytes) : Assembly.Load(bytes);
				}
			}
		}
	}
}
