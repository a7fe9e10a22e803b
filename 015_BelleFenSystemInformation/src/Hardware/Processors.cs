/*
 * Lists the machine's processors, rebuilding the list each time Installed is read. On WinNT the
 * collection runs a WMI query for Win32_Processor in the local root\cimv2 namespace and wraps each
 * returned object in a Processor. On MacOSX it parses the text printed by system_profiler and adds
 * one identical Processor per reported core. On any other platform the collection stays empty.
 * Processor is a read-only, data-contract-serializable record. Its architecture, type, socket and
 * family fields are WMI numeric codes cast straight to the enums at the bottom, so those enum
 * values must keep matching the codes WMI returns.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Management;
using System.Runtime.Serialization;

namespace BelleFen.SystemInformation.Hardware
{
    public static class Processors
    {
        /// <summary>
        /// Each read builds a new collection and so repeats the WMI query or the system_profiler
        /// run; keep the result if it is enumerated often.
        /// </summary>
        public static ProcessorCollection Installed { get { return new ProcessorCollection(); } }

        public class ProcessorCollection : IEnumerable<Processor>
        {
            /// <summary>
            /// Filled only by the constructor and not changed afterwards: one entry per WMI
            /// processor object, or one per Mac core.
            /// </summary>
            private readonly List<Processor> m_processors = new List<Processor>();

            internal ProcessorCollection()
            {
                // Only WinNT and MacOSX are handled; any other platform leaves m_processors empty
                // rather than throwing.
                switch (OperatingSystem.PlatformID)
                {
                    case PlatformID.WinNT:
                        ManagementScope scope = new ManagementScope(@"\\.\root\cimv2");
                        // Sets a 1.5-second timeout on the scope's connection options before the
                        // search runs.
                        scope.Options.Timeout = TimeSpan.FromMilliseconds(1500);
                        ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_Processor");

                        // Both the searcher and its result collection are disposed when the block
                        // ends; each Processor copies the values it needs inside its constructor,
                        // before disposal.
                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                                                                                                query))
                        using (ManagementObjectCollection objcollection = searcher.Get())
                        {
                            foreach (ManagementObject mo in objcollection)
                            {
                                m_processors.Add(new Processor(mo));
                            }
                        }

                        break;
                    case PlatformID.MacOSX:
                        // Takes the whole standard output as one string; only lines of the form
                        // label, colon, value are used below.
                        string output = Utilities.GetCommandReturnValue("/usr/bin/system_profiler", "SPHardwareDataType");

                        // Splitting on each character of the newline sequence turns a "\r\n"
                        // ending into an extra empty string per line; empty strings hold no colon
                        // and are skipped below.
                        string[] results = output.Split(Environment.NewLine.ToCharArray());

                        // Defaults for labels that never appear: empty name and speed, "(unknown)"
                        // maker, and a count of 1 so a missing core line still yields one
                        // Processor.
                        string name = string.Empty;
                        string manufacturer = "(unknown)";
                        string speed = string.Empty;
                        int count = 1;

                        foreach (string line in results)
                        {
                            if (line.Contains(":"))
                            {
                                // Splits at the first colon only, so a value containing colons is
                                // kept whole; for example, "  Processor Speed: 2.4 GHz" gives
                                // label "Processor Speed" and value "2.4 GHz".
                                string label = line.Substring(0, line.IndexOf(":")).Trim();
                                string value = line.Substring(line.IndexOf(":") + 1).Trim();

                                switch (label)
                                {
                                    case "Processor Name":
                                        name = value;

                                        // Only a name containing "Intel" sets a maker; any other
                                        // name leaves "(unknown)".
                                        if(name.Contains("Intel"))
                                            manufacturer = "Intel Corp.";

                                        // continue and break here both lead to the next line,
                                        // since nothing follows the switch inside the loop.
                                        continue;
                                    case "Processor Speed":
                                        speed = value;
                                        continue;
                                    case "Total Number of Cores":
                                        // int.Parse throws FormatException on a non-numeric value,
                                        // which escapes the constructor and so the Installed
                                        // getter; a later line with the same label overwrites the
                                        // earlier count.
                                        count = int.Parse(value);

                                        break;
                                }
                            }
                        }

                        // Adds count identical entries, e.g. a count of 4 yields four Processors
                        // sharing name, maker and speed; a count of 0 or less adds none.
                        for (int i = 1; i <= count; i++)
                        {
                            m_processors.Add(new Processor(name, manufacturer, speed));
                        }

                        break;
                }
            }

            public IEnumerator<Processor> GetEnumerator()
            {
                // The lock is held only while the enumerator is fetched; the caller's enumeration
                // runs after it is released.
                lock (m_processors)
                {
                    return m_processors.GetEnumerator();
                }
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        /// <summary>
        /// Immutable snapshot of one processor; DataMember sits on the private fields, so the
        /// serialized shape follows the field names, not the properties.
        /// </summary>
        [DataContract]
        public class Processor
        {
            [DataMember]
            private readonly string m_name;

            [DataMember]
            private readonly string m_manufacturer;

            [DataMember]
            private readonly Architectures m_architecture;

            [DataMember]
            private readonly Types m_type;

            [DataMember]
            private readonly Sockets m_socket;

            [DataMember]
            private readonly Families m_family;

            [DataMember]
            private readonly string m_speed;

            internal Processor(ManagementObject processorObject)
            {
                m_name = (string)processorObject["Name"];
                m_manufacturer = (string)processorObject["Manufacturer"];
                // Each code is unboxed as ushort first, matching the WMI property type, then cast;
                // a code with no enum member still converts and simply has no name.
                m_architecture = (Architectures)(ushort)processorObject["Architecture"];
                m_type = (Types)(ushort)processorObject["ProcessorType"];
                m_socket = (Sockets)(ushort)processorObject["UpgradeMethod"];
                m_family = (Families)(ushort)processorObject["Family"];

                // Clock speed arrives in MHz. Above 1000 it is shown in GHz with two decimals,
                // e.g. 2400 gives "2.40 Ghz"; 1000 itself gives "1,000 Mhz" and 800 gives "800
                // Mhz". Separators follow the current culture.
                var mhz = (uint) processorObject["CurrentClockSpeed"];

                if (mhz > 1000)
                    m_speed = string.Format("{0:#,##0.00} Ghz", (mhz / 1000.0));
                else
                    m_speed = string.Format("{0:#,##0} Mhz", mhz);
            }

            /// <summary>
            /// Used by the Mac path: architecture is fixed to x64 and type to central processor,
            /// and socket and family are set to Unknown, since the parsed output supplies none of
            /// them.
            /// </summary>
            internal Processor(string name, string manufacturer, string speed)
            {
                m_name = name;
                m_manufacturer = manufacturer;
                m_architecture = Architectures.x64;
                m_type = Types.Central_Processor;
                m_socket = Sockets.Unknown;
                m_family = Families.Unknown;
                m_speed = speed;
            }

            public string Name { get { return m_name; } }
            public string Manufacturer { get { return m_manufacturer; } }
            public Architectures Architecture { get { return m_architecture; } }
            public Types Type { get { return m_type; } }
            public Sockets Socket { get { return m_socket; } }
            public Families Family { get { return m_family; } }
            public string Speed { get { return m_speed; } }
        }

        /// <summary>
        /// Members are matched by numeric value against the raw WMI code, so renumbering one
        /// changes how existing codes map; codes in the gaps, such as 4 or 5, have no name.
        /// </summary>
        public enum Architectures : ushort
        {
            x86 = 0,
            MIPS = 1,
            Alpha = 2,
            PowerPC = 3,
            Itanium = 6,
            x64 = 9,
        }

        /// <summary>
        /// Same rule as Architectures: the numeric value cast from WMI decides the member, not the
        /// name.
        /// </summary>
        public enum Families : ushort
        {
            Other = 1,
            Unknown = 2,
            Intel_8086 = 3,
            Intel_80286 = 4,
            Intel_80386 = 5,
            Intel_80486 = 6,
            Intel_8087 = 7,
            Intel_80287 = 8,
            Intel_80387 = 9,
            Intel_80487 = 10,
            Intel_Pentium = 11,
            Intel_PentiumPro = 12,
            Intel_PentiumII = 13,
            Intel_PentiumMMX = 14,
            Intel_PentiumCeleron = 15,
            Intel_PentiumII_Xeon = 16,
            Intel_PentiumIII = 17,
            Cyrix_M1 = 18,
            Cyrix_M2 = 19,
            AMD_Duron = 24,
            AMD_K5 = 25,
            AMD_K6 = 26,
            AMD_K6_2 = 27,
            AMD_K6_3 = 28,
            AMD_Athlon = 29,
            AMD_2900 = 30,
            AMD_K6_2_Plus = 31,
            IBM_PowerPC = 32,
            IBM_PowerPC_603 = 34,
            IBM_PowerPC_603_Plus = 25,
            IBM_PowerPC_604 = 36,
            IBM_PowerPC_620 = 37,
            IBM_PowerPC_X704 = 38,
            IBM_PowerPC_750 = 39,
            Intel_Itanium = 130,
            AMD_Athlon_64 = 131,
            AMD_Opteron = 132,
            Intel_PentiumIII_Xeon = 176,
            Intel_PentiumIII_SpeedStep = 177,
            Intel_Pentium4 = 178,
            Intel_Xeon = 179,
            AS400 = 180,
            Intel_Xeon_MP = 181,
            AMD_Athlon_XP = 182,
            AMD_Athlon_MP = 183,
            Intel_Itanium_2 = 184,
            Intel_Pentium_M = 185,
            AMD_K7 = 190,
            IBM390 = 200,
            IBM_PowerPC_G4 = 201,
            IBM_PowerPC_G5 = 202,
            IBM_PowerPC_G6 = 203,
            Intel_i860 = 250,
            Intel_i960 = 251,
            Intel_ARM = 280,
            Intel_StrongARM = 281,
            Cyrix_6x86 = 300,
            Cyrix_MII = 302,
            DSP = 350,
            Video_Processor = 500,
        }

        public enum Sockets : ushort
        {
            Other = 1,
            Unknown = 2,
            Daughter_Board = 3,
            ZIF_Socket = 4,
            Replacement = 5,
            None = 6,
            LIF_Socket = 7,
            Slot_1 = 8,
            Slot_2 = 9,
            Pin_370 = 10,
            Slot_A = 11,
            Slot_M = 12,
            Socket_423 = 13,
            Socket_A_462 = 14,
            Socket_478 = 15,
            Socket_754 = 16,
            Socket_940 = 17,
            Socket_939 = 18,
        }

        public enum Status : ushort
        {
            Unknown = 0,
            Enabled = 1,
            Disabled_by_User = 2,
            Disabled_by_BIOS = 3,
            Idle = 4,
            Other = 7,
        }

        /// <summary>
        /// Receives the ProcessorType code in the WMI constructor and Central_Processor on the Mac
        /// path.
        /// </summary>
        public enum Types : ushort
        {
            Other = 1,
            Unknown = 2,
            Central_Processor = 3,
            Math_Processor = 4,
            DSP_Processor = 5,
            Video_Processor = 6,
        }
    }
}
