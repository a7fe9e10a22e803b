/*
 * Resolves assemblies the runtime cannot find by itself, for both normal and reflection-only
 * loading, once Attach has hooked the current AppDomain's resolve events. A request's simple name
 * is matched first against assemblies already in the domain. Next it is matched against .dll and
 * .exe files in the application base directory and its Support, Support_x86 and Support_x64
 * subfolders. Last, it is matched against byte images embedded as manifest resources in loaded
 * assemblies. Every candidate must pass CheckAssemblyForLoad, and files that fail with
 * BadImageFormatException go on a shared, locked list so later requests skip them.
 */
namespace BelleFen.Application
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    public static class AssemblyResolver
    {
        private static readonly string m_pathBase = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Probe order for disk lookups: the base directory is searched before the three
        /// subfolders, so a matching file in the base directory wins. Folders that do not exist are
        /// skipped at search time.
        /// </summary>
        private static readonly string[] m_paths =
        {
            m_pathBase,
            Path.Combine(m_pathBase, "Support"),
            Path.Combine(m_pathBase, "Support_x86"),
            Path.Combine(m_pathBase, "Support_x64"),
        };

        /// <summary>
        /// Full paths that threw BadImageFormatException when loaded, such as files that are not
        /// managed assemblies. Every read and write happens under a lock on this list, because
        /// resolve events can fire on several threads.
        /// </summary>
        private static readonly List<string> m_badFiles = new List<string>();

        /// <summary>
        /// A pointer is 8 bytes in a 64-bit process and 4 in a 32-bit one. This flag picks the
        /// embedded resource variant and the architecture that CheckAssemblyForLoad accepts.
        /// </summary>
        private static readonly bool m_is64bitProcess = IntPtr.Size == 8;

        /// <summary>
        /// Both handlers are added, so one call covers normal and reflection-only resolution.
        /// Calling Attach twice adds each handler twice, and each Detach removes one copy.
        /// </summary>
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

        private static Assembly AssemblyResolve(object sender, ResolveEventArgs e)
        {
            return ResolveAssembly(e, false);
        }

        private static Assembly ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs e)
        {
            return ResolveAssembly(e, true);
        }

        /// <summary>
        /// Returns the resolved assembly, or null to let the runtime report the failure. Every
        /// exception from loading files or resources is swallowed so that one bad candidate does
        /// not end the search.
        /// </summary>
        private static Assembly ResolveAssembly(ResolveEventArgs e, bool reflectionOnly)
        {
            var name = e.Name;

            if (name.Contains(','))
            {
                name = name.Split(',')[0].Trim();
            }

            // Reflection-only requests are compared only with reflection-only assemblies, and
            // normal requests only with normally loaded ones, because the two contexts are kept
            // apart.
            var directory = reflectionOnly
                ? AppDomain.CurrentDomain.ReflectionOnlyGetAssemblies()
                : AppDomain.CurrentDomain.GetAssemblies();

            foreach (var a in directory)
            {
                var fullName = GetNameString(a);

                if (string.Equals(fullName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return a;
                }
            }

            // The first pattern set finds files whose names start with the requested name, for
            // example "Foo*.dll" and "Foo*.exe". The second set falls back to every .dll and .exe,
            // for files whose names differ from their assembly name. The trailing semicolon leaves
            // an empty entry that the search drops.
            var patterns = new[] { string.Format("{0}*.dll;{0}*.exe;", name), "*.dll;*.exe" };

            foreach (var pattern in patterns)
            {
                foreach (var path in m_paths)
                {
                    if (Directory.Exists(path))
                    {
                        var files = Search.FindFilesFast(path, pattern, SearchOption.TopDirectoryOnly);

                        foreach (var file in files)
                        {
                            try
                            {
                                // The lock stays held while the file loads, so loads made by this
                                // resolver run one at a time across threads.
                                lock (m_badFiles)
                                {
                                    if (!m_badFiles.Contains(file.FullName))
                                    {
                                        if (reflectionOnly)
                                        {
                                            var assembly = Assembly.ReflectionOnlyLoadFrom(file.FullName);
                                            var result = CheckAssemblyForLoad(assembly, name);

                                            if (result)
                                            {
                                                return assembly;
                                            }
                                        }
                                        else
                                        {
                                            // LoadFrom puts the file into the domain before the
                                            // name and architecture check. A file the check
                                            // rejects stays loaded, and the loop over loaded
                                            // assemblies can find it on a later request.
                                            var assembly = Assembly.LoadFrom(file.FullName);
                                            var result = CheckAssemblyForLoad(assembly, name);

                                            if (result)
                                            {
                                                return assembly;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (BadImageFormatException)
                            {
                                // Only this exception marks a file as permanently unusable. Other
                                // load failures leave the file eligible for a retry on the next
                                // request.
                                lock (m_badFiles)
                                {
                                    if (!m_badFiles.Contains(file.FullName))
                                    {
                                        m_badFiles.Add(file.FullName);
                                    }
                                }
                            }
                            catch (FileLoadException)
                            {
                            }
                            catch (FileNotFoundException)
                            {
                            }
                            catch (TypeLoadException)
                            {
                            }
                            catch (System.Security.SecurityException)
                            {
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }

            try
            {
                // In a 64-bit process, a request for "Foo" looks for
                // "Resources.Libraries.Foo.x64.dll". The architecture-specific image is tried
                // before the neutral one.
                var binaryArchName = "Resources.Libraries." + name + (m_is64bitProcess ? ".x64" : ".x86") + ".dll";

                if (Basic.HasResource(binaryArchName))
                {
                    // GetResourceAssembly skips transient dynamic assemblies, but
                    // Basic.HasResource does not. If only such an assembly holds the resource, the
                    // ArgumentException thrown here is swallowed and the next step runs.
                    var assemblyCheck = Assemblies.GetAssembly(binaryArchName, reflectionOnly);
                    var result = CheckAssemblyForLoad(assemblyCheck, name);

                    if (result)
                    {
                        return assemblyCheck;
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                var binaryUniName = "Resources.Libraries." + name + ".dll";

                if (Basic.HasResource(binaryUniName))
                {
                    var assemblyCheck = Assemblies.GetAssembly(binaryUniName, reflectionOnly);
                    var result = CheckAssemblyForLoad(assemblyCheck, name);

                    if (result)
                    {
                        return assemblyCheck;
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Requires a case-insensitive simple-name match. For reflection-only assemblies nothing
        /// else is checked, because code in them never runs.
        /// </summary>
        private static bool CheckAssemblyForLoad(Assembly assembly, string name)
        {
            var matched = false;
            var assemblyName = assembly.GetName();
            var nameMatch = string.Equals(assemblyName.Name, name, StringComparison.OrdinalIgnoreCase);

            if (nameMatch)
            {
                matched = true;

                if (!assembly.ReflectionOnly)
                {
                    // MSIL runs in either bitness. Amd64 is accepted only in a 64-bit process and
                    // X86 only in a 32-bit one. None, IA64, Arm and any other value are rejected.
                    switch (assemblyName.ProcessorArchitecture)
                    {
                        case ProcessorArchitecture.MSIL:
                            break;
                        case ProcessorArchitecture.Amd64:
                            matched = m_is64bitProcess;
                            break;
                        case ProcessorArchitecture.X86:
                            matched = !m_is64bitProcess;
                            break;
                        default:
                            matched = false;
                            break;
                    }
                }
            }

            return matched;
        }

        /// <summary>
        /// Converts both values to UInt64 and reports whether every bit set in value is also set in
        /// type. Example: Directory|ReparsePoint (0x10|0x400) against ReparsePoint (0x400) gives
        /// 0x400 == 0x400, so true. A value that cannot be converted gives false.
        /// </summary>
        private static bool HasFlag<T>(this Enum type, T value) where T : IConvertible
        {
            try
            {
                var left = Convert.ToUInt64(type);
                var right = Convert.ToUInt64(value);

                return (left & right) == right;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsReparsePoint(this DirectoryInfo directoryInfo)
        {
            return HasFlag(directoryInfo.Attributes, FileAttributes.ReparsePoint);
        }

        private static string GetNameString(this Assembly assembly)
        {
            return assembly.GetName().Name;
        }

        /// <summary>
        /// The containing assembly's simple name is always put in front, so in an assembly named
        /// "App", "Resources.Libraries.Foo.dll" must exist as "App.Resources.Libraries.Foo.dll".
        /// The comparison ignores case.
        /// </summary>
        private static bool HasResource(this Assembly assembly, string name)
        {
            name = GetNameString(assembly) + "." + name;

            var resources = assembly.GetManifestResourceNames();

            foreach (var resource in resources)
            {
                if (string.Equals(resource, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike HasResource, the prefix is added only when the name does not already start with
        /// the assembly's simple name, so a fully qualified name is used as given. The manifest
        /// lookup here is not told to ignore case.
        /// </summary>
        private static Stream GetResourceStream(this Assembly assembly, string name)
        {
            var assemblyName = GetNameString(assembly);

            if (!name.StartsWith(assemblyName, StringComparison.OrdinalIgnoreCase))
            {
                name = assemblyName + "." + name;
            }

            return assembly.GetManifestResourceStream(name);
        }

        private static class Search
        {
            /// <summary>
            /// Eager search: each semicolon-separated pattern is matched in one directory, and with
            /// AllDirectories it recurses into subdirectories, except below a reparse point. The
            /// result holds no duplicate full paths and is sorted by full path.
            /// </summary>
            public static List<FileInfo> FindFiles(string path, string searchPattern, SearchOption searchOption = SearchOption.AllDirectories)
            {
                var directoryInfo = new DirectoryInfo(path);

                return FindFiles(directoryInfo, searchPattern, searchOption);
            }

            public static List<FileInfo> FindFiles(DirectoryInfo directoryInfo, string searchPattern, SearchOption searchOption = SearchOption.AllDirectories)
            {
                var searchPatterns = searchPattern.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var foundFiles = new List<FileInfo>();

                foreach (var seapat in searchPatterns)
                {
                    var files = directoryInfo.GetFiles(seapat, SearchOption.TopDirectoryOnly);

                    foreach (var fileInfo in files)
                    {
                        // Removing duplicates with Any rescans the list for every file, so cost
                        // grows with the square of the number of matches.
                        if (!foundFiles.Any(r => r.FullName == fileInfo.FullName))
                        {
                            foundFiles.Add(fileInfo);
                        }
                    }
                }

                if (searchOption == SearchOption.AllDirectories)
                {
                    if (!AssemblyResolver.IsReparsePoint(directoryInfo))
                    {
                        var directories = directoryInfo.GetDirectories("*", SearchOption.TopDirectoryOnly);

                        foreach (var directory in directories)
                        {
                            var foundMoreFiles = FindFiles(directory, searchPattern, searchOption);

                            foreach (var fileInfo in foundMoreFiles)
                            {
                                if (!foundFiles.Any(r => r.FullName == fileInfo.FullName))
                                {
                                    foundFiles.Add(fileInfo);
                                }
                            }
                        }
                    }
                }

                foundFiles.Sort((f1, f2) => f1.FullName.CompareTo(f2.FullName));

                return foundFiles;
            }

            /// <summary>
            /// Lazy iterator: files are produced as the caller enumerates them, so directory errors
            /// surface during enumeration rather than at the call. Each pattern runs its own
            /// breadth-first pass from the root, and nothing removes duplicates. A file that
            /// matches two patterns is yielded twice.
            /// </summary>
            public static IEnumerable<FileInfo> FindFilesFast(string path, string searchPattern, SearchOption searchOption = SearchOption.AllDirectories)
            {
                var splitterPattern = searchPattern.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var count = splitterPattern.Length;
                var queue = new Queue<DirectoryInfo>();
                var dir = new DirectoryInfo(path);

                for (int i = 0; i < count; i++)
                {
                    var pattern = splitterPattern[i];

                    // The queue is empty after each pattern's pass, so it can be reused once the
                    // root is enqueued again.
                    queue.Enqueue(dir);

                    while (queue.Count > 0)
                    {
                        var current = queue.Dequeue();

                        // Reparse points, including the root itself, are skipped entirely. This
                        // prevents loops through junctions or symbolic links when subdirectories
                        // are walked.
                        if ((current.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                        {
                            continue;
                        }

                        var files = current.GetFiles(pattern);
                        var filesLength = files.Length;

                        for (int j = 0; j < filesLength; j++)
                        {
                            var file = files[j];

                            yield return file;
                        }

                        if (searchOption == SearchOption.AllDirectories)
                        {
                            var directories = current.GetDirectories();
                            var directoryLength = directories.Length;

                            for (int j = 0; j < directoryLength; j++)
                            {
                                var directory = directories[j];

                                queue.Enqueue(directory);
                            }
                        }
                    }
                }
            }
        }

        private static class Basic
        {
            public static bool HasResource(string name)
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();

                foreach (var assembly in assemblies)
                {
                    if (HasResource(assembly, name))
                    {
                        return true;
                    }
                }

                return false;
            }

            public static bool HasResource(Assembly assembly, string name)
            {
                return assembly.HasResource(name);
            }

            /// <summary>
            /// Assemblies are tried in order of full name, so when several hold the same resource
            /// the result is deterministic. Transient dynamic modules are skipped. If nothing
            /// matches, an ArgumentException is thrown rather than null returned.
            /// </summary>
            public static Assembly GetResourceAssembly(string name)
            {
                var list = AppDomain.CurrentDomain.GetAssemblies().OrderBy(a => a.FullName);

                foreach (var assembly in list)
                {
                    var transient = false;

                    if (assembly.ManifestModule is System.Reflection.Emit.ModuleBuilder)
                    {
                        transient = ((System.Reflection.Emit.ModuleBuilder)assembly.ManifestModule).IsTransient();
                    }

                    var result = (!transient) && assembly.HasResource(name);

                    if (result)
                    {
                        return assembly;
                    }
                }

                throw new ArgumentException(string.Format("Could not find embedded resource: {0}", name));
            }
        }

        /// <summary>
        /// Opens embedded resource streams by name, either from a given assembly or from whichever
        /// loaded assembly GetResourceAssembly finds. The caller owns and disposes the stream.
        /// </summary>
        private static class Streams
        {
            public static Stream GetStream(string name)
            {
                var assembly = Basic.GetResourceAssembly(name);

                return GetStream(assembly, name);
            }

            public static Stream GetStream(Assembly assembly, string name)
            {
                return assembly.GetResourceStream(name);
            }
        }

        private static class Assemblies
        {
            public static Assembly GetAssembly(string name, bool reflectionOnly = false)
            {
                var assembly = Basic.GetResourceAssembly(name);

                return GetAssembly(assembly, name, reflectionOnly);
            }

            /// <summary>
            /// Copies the whole resource into a byte array sized to the stream length, then loads
            /// it from memory, either reflection-only or for execution. The stream is disposed
            /// before the assembly is returned.
            /// </summary>
            public static Assembly GetAssembly(Assembly assembly, string name, bool reflectionOnly = false)
            {
                using (var stream = Streams.GetStream(assembly, name))
                {
                    var length = (int)stream.Length;
                    var buffer = new byte[0];

                    Array.Resize(ref buffer, length);

                    // The buffer is filled by a single Read call, which relies on the manifest
                    // resource stream returning the full length at once.
                    stream.Read(buffer, 0, length);

                    if (reflectionOnly)
                    {
                        return Assembly.ReflectionOnlyLoad(buffer);
                    }

                    return Assembly.Load(buffer);
                }
            }
        }
    }
}
