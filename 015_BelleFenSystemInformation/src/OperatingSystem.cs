using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace BelleFen.SystemInformation {
    /// <summary>The platform families; the numbers are those of System.PlatformID.</summary>
    public enum PlatformID {
        Win32S = 0,
        Win32Windows = 1,
        Win32NT = 2,
        WinNT = 2,
        WinCE = 3,
        Unix = 4,
        Xbox = 5,
        MacOSX = 6
    }

    /// <summary>Describes the operating system this process runs on.</summary>
    public static class OperatingSystem {
        private static readonly Dictionary<string, string> m_release = ReadRelease();

        public static PlatformID PlatformID {
            get {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                    return PlatformID.WinNT;
                }
                return RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? PlatformID.MacOSX : PlatformID.Unix;
            }
        }

        public static Version Version { get { return Environment.OSVersion.Version; } }

        public static string VersionString { get { return Environment.OSVersion.VersionString; } }

        public static string Name {
            get {
                switch (PlatformID) {
                    case PlatformID.WinNT: return "Windows";
                    case PlatformID.MacOSX: return "Mac OS X";
                }
                return Release("NAME", "Unix");
            }
        }

        public static string FullName { get { return PlatformID == PlatformID.Unix ? Release("PRETTY_NAME", Name) : RuntimeInformation.OSDescription; } }

        public static string Edition { get { return Release("VARIANT", string.Empty); } }

        public static string ServicePack { get { return Environment.OSVersion.ServicePack; } }

        public static string Architecture { get { return RuntimeInformation.OSArchitecture.ToString(); } }

        public static int PlatformArchitecture { get { return Environment.Is64BitOperatingSystem ? 64 : 32; } }

        /// <summary>Time since boot, from /proc/uptime where there is one, else from the tick count.</summary>
        public static TimeSpan? Uptime {
            get {
                try {
                    if (File.Exists("/proc/uptime")) {
                        var seconds = File.ReadAllText("/proc/uptime").Split(' ')[0];
                        return TimeSpan.FromSeconds(double.Parse(seconds, System.Globalization.CultureInfo.InvariantCulture));
                    }
                    return TimeSpan.FromMilliseconds(Environment.TickCount64);
                } catch {
                    return null;
                }
            }
        }

        /// <summary>The install date is taken from the root file system's creation time where it has one.</summary>
        public static DateTime? InstallDate {
            get {
                try {
                    var path = PlatformID == PlatformID.WinNT ? Environment.GetFolderPath(Environment.SpecialFolder.Windows) : "/etc/hostname";
                    return File.Exists(path) || Directory.Exists(path) ? (DateTime?)File.GetCreationTime(path) : null;
                } catch {
                    return null;
                }
            }
        }

        public static bool IsElevationEnabled { get { return PlatformID == PlatformID.WinNT && Version.Major >= 6; } }

        /// <summary>No genuineness check is made here, so none is claimed.</summary>
        public static bool IsGenuine { get { return false; } }

        public static bool IsServerPlatform { get { return Release("VARIANT_ID", string.Empty) == "server"; } }

        public static bool IsUnix { get { return PlatformID == PlatformID.Unix || PlatformID == PlatformID.MacOSX; } }

        public static bool IsVistaOrNewer { get { return PlatformID == PlatformID.WinNT && Version.Major >= 6; } }

        private static string Release(string key, string defaultValue) {
            string value;
            return m_release.TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>Reads the KEY=value lines of /etc/os-release (empty off Linux).</summary>
        private static Dictionary<string, string> ReadRelease() {
            var result = new Dictionary<string, string>();
            try {
                if (File.Exists("/etc/os-release")) {
                    foreach (var line in File.ReadAllLines("/etc/os-release")) {
                        var index = line.IndexOf('=');
                        if (index > 0) {
                            result[line.Substring(0, index)] = line.Substring(index + 1).Trim('"');
                        }
                    }
                }
            } catch (IOException) {
            }
            return result;
        }
    }
}
