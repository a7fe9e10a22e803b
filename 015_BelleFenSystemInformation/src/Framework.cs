#region File Description
//=============================================================================
// System      : BelleFen.SystemInformation
// File        : Framework.cs
// Language    : C#
//-----------------------------------------------------------------------------
// This class is a utility class to aid the use of the .NET / Mono Framework
// installations in an application.
//=============================================================================
#endregion

#region Refererces
//-----------------------------------------------------------------------------
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel;
using Microsoft.Win32;
//-----------------------------------------------------------------------------
#endregion

namespace BelleFen.SystemInformation {
    /// <summary>Represents the NET and Mono Framework installations on the system.</summary>
    public static class Framework {
        #region Data Members
        //---------------------------------------------------------------------
        private static readonly List<Installation> m_installations;

        #endregion

        #region Constructors
        //---------------------------------------------------------------------
        static Framework() {
            // Starts empty and is filled once by this constructor. On platforms other than the two
            // handled below, the registry and directory scan adds nothing, and only the
            // synthesized Current entry at the end ends up in the list.
            m_installations = new List<Installation>();
            switch (OperatingSystem.PlatformID) {
                case PlatformID.WinNT:
                    // Opens the setup root read-only. Each direct subkey is one candidate
                    // framework install, and its own Client and Full subkeys are candidate
                    // profiles.
                    var regBaseKeyNDP = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP", false);
                    var subKeyNames = regBaseKeyNDP.GetSubKeyNames();
                    foreach (var subKeyName in subKeyNames) {
                        var regKeySubject = regBaseKeyNDP.OpenSubKey(subKeyName, false);
                        // A subkey counts as a plain install only if it carries a Version value,
                        // so a subkey without one adds no Normal entry but can still yield Client
                        // or Full entries below. One subkey can therefore add up to three
                        // installations.
                        if (regKeySubject.GetValueNames().Contains("Version")) {
                            m_installations.Add(new Installation(FrameworkType.Normal, regKeySubject));
                        }

                        var regSubjectSubKeyNames = regKeySubject.GetSubKeyNames();
                        foreach (var regSubjectSubKeyName in regSubjectSubKeyNames) {
                            var regSubjectSubKey = regKeySubject.OpenSubKey(regSubjectSubKeyName);
                            // Only subkeys named exactly Client or Full are recorded. Any other
                            // child key is opened and closed without effect.
                            switch (regSubjectSubKeyName) {
                                case "Client":
                                    m_installations.Add(new Installation(FrameworkType.Client, regSubjectSubKey));
                                    break;
                                case "Full":
                                    m_installations.Add(new Installation(FrameworkType.Full, regSubjectSubKey));
                                    break;
                            }
                            // Each child key is closed before moving to the next, and the parent
                            // is closed after all its children, so no registry handle outlives the
                            // loop.
                            if (regSubjectSubKey != null) {
                                regSubjectSubKey.Close();
                            }
                        }
                        regKeySubject.Close();
                    }
                    regBaseKeyNDP.Close();
                    break;
                case PlatformID.MacOSX:
                    var baseDirectoryMono = @"/Library/Frameworks/Mono.framework/Versions";
                    // The bare catch below covers the whole scan. A missing directory, or a folder
                    // name that the Version constructor rejects, ends the scan quietly and keeps
                    // the entries already added.
                    try {
                        var subDirectories = System.IO.Directory.GetDirectories(baseDirectoryMono);
                        foreach (var subDirectory in subDirectories) {
                            var version = System.IO.Path.GetFileName(subDirectory);
                            // The Current entry is skipped so that only folders named after real
                            // versions are parsed, for example a folder named 4.2.1 becomes
                            // Version 4.2.1.
                            if (!string.Equals(version, "Current", StringComparison.OrdinalIgnoreCase)) {
                                var versionInfo = new Version(version);
                                m_installations.Add(new Installation(FrameworkID.Mono, FrameworkType.Normal, versionInfo, 0));
                            }
                        }
                    } catch {
                    }
                    break;
            }

            // Defaults to the running CLR version reported by the environment. These defaults are
            // replaced only when the Mono runtime type can be found by name.
            var currentFrameworkID = FrameworkID.Microsoft;
            var currentVersion = Environment.Version;
            var monoRuntimeType = Type.GetType("Mono.Runtime");
            if (monoRuntimeType != null) {
                var anonymousAssembly = System.Reflection.Assembly.GetAssembly(monoRuntimeType);
                // GetDisplayName is called on an instance because the reflection lookup below
                // accepts both static and instance members.
                var anonymousInstance = anonymousAssembly.CreateInstance(monoRuntimeType.AssemblyQualifiedName, true);
                if (anonymousInstance != null) {
                    var getDisplayName = monoRuntimeType.GetMethod("GetDisplayName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance);
                    var getDisplayNameResult = (string)getDisplayName.Invoke(anonymousInstance, (object[])null);
                    // Keeps the text before the first space so that a display string such as
                    // "5.18.0 (build details)" parses as Version 5.18.0. This step needs at least
                    // one space in the string.
                    getDisplayNameResult = getDisplayNameResult.Substring(0, getDisplayNameResult.IndexOf(' '));
                    currentVersion = new Version(getDisplayNameResult);
                } else {
                    currentVersion = Environment.Version;
                }
                currentFrameworkID = FrameworkID.Mono;
            }

            // Matches framework, major and minor, and matches build only when the running version
            // has one. Version.Build is -1 when unset, so a running version 4.0 matches any 4.0.x
            // entry, while 4.0.30319 needs build 30319. FindLast lets later entries, such as a
            // Full profile listed after its Client, win ties.
            Current = m_installations.FindLast((Installation inst) => {
                return ((inst.FrameworkID == currentFrameworkID)
                    && (inst.Version.Major == currentVersion.Major)
                    && (inst.Version.Minor == currentVersion.Minor)
                    && ((currentVersion.Build >= 0) ? (inst.Version.Build == currentVersion.Build) : true));
            });

            // When no scanned entry matches, a Normal entry with service pack 0 is added and used.
            // After this point Current is never null, and the list always holds at least one
            // element.
            if (Current == null) {
                var cur = new Installation(currentFrameworkID, FrameworkType.Normal, currentVersion, 0);
                m_installations.Add(cur);
                Current = cur;
            }
        }
        #endregion

        #region Properties

        /// <summary>Gets a collection of .NET/Mono Framework Installations on the computer.</summary>
        public static IEnumerable<Installation> Installations {
            get {
                lock (m_installations) {
                    // Returns a read-only wrapper over the live list rather than a copy, so the
                    // lock guards only the creation of the wrapper, not later enumeration.
                    return m_installations.AsReadOnly();
                }
            }
        }

        /// <summary>Gets the earliest .NET/Mono Framework Installation on the computer.</summary>
        public static Installation Earliest {
            get {
                // Because the constructor always leaves Current in the list, First always has an
                // element. Type names sort alphabetically, so with equal version and service pack,
                // Client comes before Full, which comes before Normal.
                lock (m_installations) {
                    // The sort order is the Version value, then the service pack, then the type
                    // name.
                    return m_installations.OrderBy((Installation inst) => inst.Version).ThenBy((Installation inst) => inst.ServicePack).ThenBy((Installation inst) => inst.FrameworkType.ToString()).First();
                }
            }
        }

        /// <summary>Gets the .NET/Mono Framework Installation the application is running on.</summary>
        public static Installation Current {
            get;
            private set;
        }

        /// <summary>Gets the .NET/Mono Framework Installation with the highest version on the computer.</summary>
        public static Installation Installed {
            get {
                Installation best = null;
                lock (m_installations) {
                    // Compares only Version and ignores service pack and type, unlike Latest. The
                    // strict less-than keeps the first of equal versions, so for a 4.8 Client
                    // listed before a 4.8 Full, the Client is returned.
                    foreach (var inst in m_installations) {
                        if (best == null) {
                            best = inst;
                        } else if (best.Version < inst.Version) {
                            best = inst;
                        }
                    }
                }
                // This is null only for an empty list, which the constructor rules out.
                return best;
            }
        }

        /// <summary>Gets the latest .NET/Mono Framework Installation on the computer.</summary>
        public static Installation Latest {
            get {
                lock (m_installations) {
                    // Uses the same sort order as Earliest and takes the other end of the
                    // order.
                    return m_installations.OrderBy((Installation inst) => inst.Version).ThenBy((Installation inst) => inst.ServicePack).ThenBy((Installation inst) => inst.FrameworkType.ToString()).Last();
                }
            }
        }

        //-------------------------------------------------------------
        #endregion

        #region Methods
        //-------------------------------------------------------------

        // ========================================================================
        // Aplication Version Detection
        // ========================================================================
        /// <summary>Returns whether or not a .NET/Mono Framework installation exists with the specified framework, version, and service pack.</summary>
        public static bool HasVersion(FrameworkID frameworkID, int major, int? minor = null, int? build = null, int? servicePack = null) {
            lock (m_installations) {
                // Each null argument acts as a wildcard for that component. For example,
                // HasVersion(Mono, 4) matches any Mono 4.x, while a given build must equal the
                // entry's Build exactly, and an entry parsed from "4.2" has Build -1.
                return m_installations.Any((Installation inst) => {
                    if ((inst.FrameworkID == frameworkID) && (inst.Version.Major == major)) {
                        if ((minor == null) || (inst.Version.Minor == minor.Value)) {
                            if ((build == null) || (inst.Version.Build == build.Value)) {
                                return ((servicePack == null) || (inst.ServicePack == servicePack.Value));
                            }
                        }
                    }
                    return false;
                });
            }
        }

        /// <summary>Returns whether or not a .NET/Mono Framework installation exists with at least the specified framework, version, and service pack.</summary>
        public static bool HasAtLeastVersion(FrameworkID frameworkID, int major, int? minor = null, int? build = null, int? servicePack = null) {
            // A higher major on a matching framework is enough by itself. Within the same major,
            // the given components are compared in order. So 3.6 with build 0 does
            // satisfy a request for 3.5 build 30729.
            lock (m_installations) {
                // Entries for other frameworks are skipped. The loop returns on the first entry
                // that satisfies the request, and reaching the end means none did.
                foreach (var inst in m_installations) {
                    if (inst.FrameworkID == frameworkID) {
                        if (inst.Version.Major > major) {
                            return true;
                        } else if (inst.Version.Major == major) {
                            if ((minor == null) || (inst.Version.Minor >= minor.Value)) {
                                // A strictly higher minor settles the request without looking at
                                // build or service pack. An equal minor falls through to the build
                                // and then the service pack comparison.
                                if ((minor != null) && (inst.Version.Minor > minor.Value)) {
                                    return true;
                                }
                                if ((build == null) || (inst.Version.Build >= build.Value)) {
                                    if ((build != null) && (inst.Version.Build > build.Value)) {
                                        return true;
                                    }
                                    // Reached only when every given component is equal to the
                                    // request or not given. For a request of 4.5 with service pack
                                    // 1, a 4.5 entry with service pack 0 fails here and the loop
                                    // goes on.
                                    if ((servicePack == null) || (inst.ServicePack >= servicePack.Value)) {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reached when no matching-framework entry meets the request, including when none
            // exists for that framework.
            return false;
        }

        //-------------------------------------------------------------
        #endregion
        #region Nested Items
        //-------------------------------------------------------------

        /// <summary>Represents a single installation of a .NET or Mono framework.</summary>
        [Serializable()]
        public class Installation {
            /// <summary>
            /// Builds a Microsoft entry from a registry key. A missing Version value gives 0.0, and
            /// a missing SP value gives 0. SP is cast straight to int, so it is expected to be
            /// stored as a DWORD.
            /// </summary>
            internal Installation(FrameworkType frameworkType, RegistryKey regKey) {
                FrameworkID = FrameworkID.Microsoft;
                FrameworkType = frameworkType;
                Version = new Version((string)regKey.GetValue("Version", "0.0"));
                ServicePack = (int)regKey.GetValue("SP", 0);
            }
            /// <summary>
            /// Used for Mono folders and for the synthesized current entry. The version is stored
            /// exactly as passed.
            /// </summary>
            internal Installation(FrameworkID frameworkID, FrameworkType frameworkType, Version version, int servicePack) {
                FrameworkID = frameworkID;
                FrameworkType = frameworkType;
                Version = version;
                ServicePack = servicePack;
            }

            /// <summary>Returns the name of the framework installation.</summary>
            public string Name {
                get {
                    // Starts from the framework description and major.minor. For example,
                    // Microsoft 4.0.30319 with service pack 1 of type Client reads as "<framework>
                    // 4.0 Service Pack 1 <Client>" when no debugger is attached.
                    var result = string.Format("{0} {1}.{2}", GetDescription((Enum)FrameworkID), Version.Major, Version.Minor);
                    // The full build, and the revision when present, appear only while a debugger
                    // is attached, so the same entry can print differently between debug and
                    // normal runs.
                    if (System.Diagnostics.Debugger.IsAttached) {
                        if (Version.Revision >= 0) {
                            result += string.Format(".{0}.{1}", Version.Build, Version.Revision);
                        } else {
                            result += string.Format(".{0}", Version.Build);
                        }
                    }
                    if (ServicePack != 0) {
                        result += string.Format(" Service Pack {0}", ServicePack);
                    }
                    // Normal entries omit the type suffix. Only Client and Full entries get their
                    // type description appended.
                    if (FrameworkType != FrameworkType.Normal) {
                        result += ' ' + GetDescription((Enum)FrameworkType);
                    }
                    return result;
                }
            }

            /// <summary>Returns the .NET/Mono Runtime version associated with this framework.</summary>
            public FrameworkRuntime Runtime {
                get {
                    // Microsoft 3.x shares the 2.0 runtime, and 4.5 and later all map to Net_4_5.
                    // For Mono, 1.0–1.1 maps to 1.0, 1.2–1.8 to 1.1, 1.9 through 2.7 to 2.0, and
                    // 2.8 or later to 4.0. Microsoft majors above 4 (.NET 5 and later) take the 4.x
                    // rule.
                    switch (FrameworkID) {
                        // Majors 1 through 4 and above are covered. A Microsoft entry whose
                        // registry Version value was missing becomes 0.0 and reaches the
                        // ArgumentException branch.
                        case FrameworkID.Microsoft:
                            if (Version.Major == 1) {
                                if (Version.Minor == 0) {
                                    return FrameworkRuntime.Net_1_0;
                                } else {
                                    return FrameworkRuntime.Net_1_1;
                                }
                            } else if (Version.Major == 2) {
                                return FrameworkRuntime.Net_2_0;
                            } else if (Version.Major == 3) {
                                return FrameworkRuntime.Net_2_0;
                            } else if (Version.Major >= 4) {
                                if (Version.Minor >= 5) {
                                    return FrameworkRuntime.Net_4_5;
                                } else {
                                    return FrameworkRuntime.Net_4_0;
                                }
                            } else {
                                throw new ArgumentException("Unknown Runtime Version");
                            }
                        case FrameworkID.Mono:
                            if (Version.Major == 1) {
                                if (Version.Minor <= 1) {
                                    return FrameworkRuntime.Net_1_0;
                                } else if (Version.Minor < 9) {
                                    return FrameworkRuntime.Net_1_1;
                                } else {
                                    return FrameworkRuntime.Net_2_0;
                                }
                            } else if (Version.Major == 2) {
                                if (Version.Minor >= 8) {
                                    return FrameworkRuntime.Net_4_0;
                                } else {
                                    return FrameworkRuntime.Net_2_0;
                                }
                            } else if (Version.Major >= 3) {
                                return FrameworkRuntime.Net_4_0;
                            } else {
                                throw new ArgumentException("Unknown Runtime Version");
                            }
                        default:
                            // Thrown for any FrameworkID value other than Microsoft or Mono.
                            throw new NotSupportedException();
                    }
                }
            }

            /// <summary>Gets a value that indicates the flavor of framework this installation represents.</summary>
            public FrameworkID FrameworkID {
                get;
                private set;
            }

            /// <summary>Gets a value that indicates the type of framework installation.</summary>
            public FrameworkType FrameworkType {
                get;
                private set;
            }

            /// <summary>Gets the version of this framework installation.</summary>
            public Version Version {
                get;
                private set;
            }

            /// <summary>Gets the service pack level of this framework installation.</summary>
            public int ServicePack {
                get;
                private set;
            }

            public override string ToString() {
                return Name;
            }
            /// <summary>
            /// Looks up the enum field with the same name as the value and reads its
            /// DescriptionAttribute. Indexing element zero requires every value passed here to
            /// carry that attribute. An empty description falls back to the member name.
            /// </summary>
            private static string GetDescription(Enum value) {
                var fi = value.GetType().GetField(value.ToString());
                DescriptionAttribute[] attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
                var attribute = attributes[0];
                if (!string.IsNullOrEmpty(attribute.Description)) {
                    return attribute.Description;
                }
                return value.ToString();
            }
        }

        //-----------------------------------------------------------------------------
        #endregion
    }
}
