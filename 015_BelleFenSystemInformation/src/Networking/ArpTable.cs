/*
 * Reads the IPv4 ARP cache through the IP Helper GetIpNetTable call and exposes it as pairs of
 * hardware address and IP address. Reading ArpEntries builds a new ArpEntryCollection, whose
 * constructor calls the static GetIpNetTable wrapper once and keeps the resulting list;
 * enumeration only walks that stored list. The wrapper makes two native calls, first to learn the
 * buffer size and then to fill an unmanaged buffer, and it copies the rows out before freeing that
 * buffer. Building the collection on any platform other than WinNT throws NotImplementedException.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections;

using System.Net;
using System.Net.NetworkInformation;

using System.Runtime.InteropServices;

namespace BelleFen.SystemInformation.Networking
{
    public static class ArpTable
    {
        /// <summary>
        /// Each read takes a fresh snapshot of the table, and on non-Windows platforms it throws.
        /// </summary>
        public static ArpEntryCollection ArpEntries { get { return new ArpEntryCollection(); } }

        public class ArpEntryCollection : IEnumerable<ArpEntry>
        {
            private const Int32 MAXLEN_PHYSADDR = 8;
            /// <summary>
            /// Set once in the constructor to a fully built list, so later enumeration makes no
            /// native calls.
            /// </summary>
            private readonly IEnumerable<ArpEntry> m_arpEntries;

            internal ArpEntryCollection()
            {
                switch (OperatingSystem.PlatformID)
                {
                    case PlatformID.WinNT:
                        m_arpEntries = GetIpNetTable();
                        break;
                    default:
                        throw new NotImplementedException("Platform not supported.");
                }

            }

            public IEnumerator<ArpEntry> GetEnumerator()
            {
                return m_arpEntries.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            [DllImport("IpHlpApi.dll")]
            [return: MarshalAs(UnmanagedType.U4)]
            static extern int GetIpNetTable(IntPtr pIpNetTable, [MarshalAs(UnmanagedType.U4)] ref int pdwSize, bool bOrder);

            /// <summary>
            /// Sequential layout mirrors the native row: two 4-byte fields, eight 1-byte
            /// hardware-address slots, then address and type, 24 bytes in all; Marshal.SizeOf below
            /// relies on this size to step from row to row.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            struct MIB_IPNETROW
            {
                [MarshalAs(UnmanagedType.U4)]
                public int dwIndex;
                [MarshalAs(UnmanagedType.U4)]
                public int dwPhysAddrLen;
                [MarshalAs(UnmanagedType.U1)]
                public byte mac0;
                [MarshalAs(UnmanagedType.U1)]
                public byte mac1;
                [MarshalAs(UnmanagedType.U1)]
                public byte mac2;
                [MarshalAs(UnmanagedType.U1)]
                public byte mac3;
                [MarshalAs(UnmanagedType.U1)]
                public byte mac4;
                [MarshalAs(UnmanagedType.U1)]
                public byte mac5;
                [MarshalAs(UnmanagedType.U1)]
                public byte mac6;
                [MarshalAs(UnmanagedType.U1)]
                public byte mac7;
                [MarshalAs(UnmanagedType.U4)]
                public int dwAddr;
                [MarshalAs(UnmanagedType.U4)]
                public int dwType;
            }

            /// <summary>
            /// Win32 codes checked after the sizing call; success is 0.
            /// </summary>
            const int ERROR_INSUFFICIENT_BUFFER = 122;
            const int ERROR_NO_DATA = 232;

            public static IEnumerable<ArpEntry> GetIpNetTable()
            {
                var bytesNeeded = 0;

                // A null buffer with size 0 asks only for the required size, which comes back
                // through bytesNeeded. ERROR_NO_DATA means an empty table; any other result than
                // ERROR_INSUFFICIENT_BUFFER, success included, throws.
                var result = GetIpNetTable(IntPtr.Zero, ref bytesNeeded, false);

                if (result == ERROR_NO_DATA)
                    return new List<ArpEntry>();

                if (result != ERROR_INSUFFICIENT_BUFFER)
                    throw new Win32Exception(result);

                var buffer = IntPtr.Zero;

                try
                {
                    // Allocates exactly the size the first call reported; if the table grows
                    // between the two calls, the second call returns a nonzero code and a
                    // Win32Exception is thrown.
                    buffer = Marshal.AllocCoTaskMem(bytesNeeded);

                    result = GetIpNetTable(buffer, ref bytesNeeded, false);

                    if (result != 0)
                        throw new Win32Exception(result);

                    // The buffer starts with a 4-byte row count followed directly by the rows, so
                    // row i starts at buffer + 4 + i × 24; for example, the third row (i = 2)
                    // starts at offset 52.
                    var entries = Marshal.ReadInt32(buffer);
                    var p = new IntPtr(buffer.ToInt64() + 4);

                    var rows = new MIB_IPNETROW[entries];
                    var rowSize = Marshal.SizeOf(typeof(MIB_IPNETROW));

                    // Offsets are computed through ToInt64 so the arithmetic also holds for 64-bit
                    // pointers.
                    for (var i = 0; i < entries; i++)
                        rows[i] = (MIB_IPNETROW)Marshal.PtrToStructure(new IntPtr(p.ToInt64() + (i * rowSize)), typeof(MIB_IPNETROW));

                    var arpEntries = new List<ArpEntry>();

                    for (var i = 0; i < entries; i++)
                    {
                        var row = rows[i];
                        // Casting through uint keeps the value non-negative for IPAddress(long),
                        // e.g. a stored int of -1 becomes 4294967295; the bytes keep their stored
                        // network order.
                        var ip = new IPAddress((uint)row.dwAddr);
                        // Takes the first six hardware bytes whatever dwPhysAddrLen says; the last
                        // two slots are not read.
                        var addr = new byte[] { row.mac0, row.mac1, row.mac2, row.mac3, row.mac4, row.mac5 };

                        var arpAddr = new PhysicalAddress(addr);

                        arpEntries.Add(new ArpEntry(arpAddr, ip));
                    }

                    return arpEntries;
                }
                finally
                {
                    // Runs after success and after any exception; if the allocation itself failed,
                    // buffer is still IntPtr.Zero, which FreeCoTaskMem accepts.
                    Marshal.FreeCoTaskMem(buffer);
                }
            }
        }

        /// <summary>
        /// Immutable pair, created only by GetIpNetTable.
        /// </summary>
        public class ArpEntry
        {
            private readonly PhysicalAddress m_physicalAddress;
            private readonly IPAddress m_ipAddress;

            internal ArpEntry(PhysicalAddress physicalAddress, IPAddress ipAddress)
            {
                m_physicalAddress = physicalAddress;
                m_ipAddress = ipAddress;
            }

            public PhysicalAddress PhysicalAddress { get { return m_physicalAddress; } }
            public IPAddress IPAddress { get { return m_ipAddress; } }
        }
    }
}
