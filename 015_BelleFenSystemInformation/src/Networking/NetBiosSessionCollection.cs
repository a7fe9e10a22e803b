using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace BelleFen.SystemInformation.Networking
{
    /// <summary>
    /// Represents a collection of <see cref="NetBiosSession"/>.
    /// </summary>
    public class NetBiosSessionCollection : IEnumerable<NetBiosSession>
    {
        /// <summary>
        /// Disconnect and GetEnumerator both lock this list.
        /// </summary>
        private readonly List<NetBiosSession> m_sessions = new List<NetBiosSession>();

        /// <summary>
        /// Creates a new instance of <see cref="NetBiosSessionCollection"/>.
        /// </summary>
        /// <param name="server">The server where we will retrieve the <see cref="NetBiosSession"/>. Leave it to <c>null</c> to get <see cref="NetBiosSession"/> of the local computer.</param>
        /// <param name="computerName">The computer which sessions we will retrieve. Leave it to <c>null</c> to get all sessions of all remotes computers.</param>
        /// <param name="username">The username which sessions we will retrieve. Leave it to <c>null</c> to get all sessions of all users.</param>
        internal NetBiosSessionCollection(string server = null, string computerName = null, string username = null)
        {
            // This is the stride between entries in the returned array. With four string pointers
            // and four uints, an entry is 4*8 + 4*4 = 48 bytes on 64-bit and 4*4 + 4*4 = 32 on
            // 32-bit.
            var sessionBufferLenght = Marshal.SizeOf(typeof(SESSION_INFO_502));
            // The value only seeds the variable. The do-while makes the call before the loop
            // condition reads it.
            var result = (int)NERR.NERR_BASE;
            int resumeHandle = 0;

            do
            {
                // The API allocates this buffer. It has to be released through NetApiBufferFree,
                // which the finally block does.
                IntPtr buffer = IntPtr.Zero;
                // A resume handle of zero starts the enumeration at the first session. A
                // prefmaxlen of -1 asks the API to return as much data as it can in one buffer.
                int entriesRead = 0, totalEntries = 0;

                // Retrieves network sessions using NetSessionEnum.
                result = NetSessionEnum(
                    ServerName: server,
                    UncClientName: computerName,
                    UserName: username,
                    Level: 502,
                    bufptr: out buffer,
                    prefmaxlen: -1,
                    entriesread: ref entriesRead,
                    totalentries: ref totalEntries,
                    resume_handle: ref resumeHandle
                    );

                try
                {
                    // With ERROR_MORE_DATA the buffer still holds valid entries, so they are read
                    // as well. Any other code throws, as Disconnect does.
                    if (result == (int)NERR.NERR_Success || result == (int)NERR.ERROR_MORE_DATA)
                    {
                        // Converting to Int64 keeps the pointer arithmetic correct on both 32-bit
                        // and 64-bit processes.
                        var bufferRead = buffer.ToInt64();

                        for (int i = 0; i < entriesRead; ++i)
                        {
                            // The string fields are copied into managed strings here, so the
                            // session data stays usable after the buffer is freed.
                            var sessionInfo = (SESSION_INFO_502)Marshal.PtrToStructure(new IntPtr(bufferRead), typeof(SESSION_INFO_502));
                            m_sessions.Add(new NetBiosSession(server, sessionInfo));
                            bufferRead += sessionBufferLenght;
                        }
                    }
                    else
                    {
                        throw new System.ComponentModel.Win32Exception(result);
                    }
                }
                finally
                {
                    // The buffer is freed on every path, including when reading an entry throws.
                    if (buffer != IntPtr.Zero)
                    {
                        NetApiBufferFree(buffer);
                    }
                }

            } while (result == (int)NERR.ERROR_MORE_DATA);
        }

        /// <summary>
        /// Terminates a named session between a specified server and workstation.
        /// </summary>
        /// <param name="session">The session which we are going to terminate</param>
        public void Disconnect(NetBiosSession session)
        {
            session.Disconnect();

            // The session is disconnected before the lock is taken. If Disconnect throws, the
            // session stays in the list.
            lock (m_sessions)
            {
                if (m_sessions.Contains(session))
                {
                    m_sessions.Remove(session);
                }
            }
        }

        /// <inheritdoc/>
        public IEnumerator<NetBiosSession> GetEnumerator()
        {
            lock (m_sessions)
            {
                // Only creating the enumerator is locked. The iteration runs outside the lock, and
                // removing through Disconnect during it makes the List enumerator throw.
                return m_sessions.GetEnumerator();
            }
        }

        /// <inheritdoc/>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #region Auxiliar Pinvoking

        /// <summary>
        /// Retrieves information about the network sessions established between a server and workstations.
        /// </summary>
        /// <param name="ServerName">The server whose sessions are to be retrieved.</param>
        /// <param name="UncClientName">The name of the workstation whose session information is to be retrieved.</param>
        /// <param name="UserName">The logon name of the user whose sessions are to be retrieved.</param>
        /// <param name="Level">The information level of the requested data.</param>
        /// <param name="bufptr">A pointer to the buffer that receives the data.</param>
        /// <param name="prefmaxlen">The preferred maximum length of returned data, in bytes.</param>
        /// <param name="entriesread">A pointer to a value that receives the count of elements actually enumerated.</param>
        /// <param name="totalentries">
        /// A pointer to a value that receives the total number of entries that could have been enumerated from the current resume position.
        /// </param>
        /// <param name="resume_handle">
        /// A pointer to a value that contains a resume handle which is used to continue an existing network session enumeration.
        /// </param>
        /// <returns>The NET_API_STATUS code of the call.</returns>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NetSessionEnum
        (
           [In, MarshalAs(UnmanagedType.LPWStr)] string ServerName,
           [In, MarshalAs(UnmanagedType.LPWStr)] string UncClientName,
           [In, MarshalAs(UnmanagedType.LPWStr)] string UserName,
           Int32 Level,
           out IntPtr bufptr,
           Int32 prefmaxlen,
           ref Int32 entriesread,
           ref Int32 totalentries,
           ref Int32 resume_handle
           );

        /// <summary>
        /// ExactSpelling stops the runtime from searching for A/W suffixed names. This export has
        /// none.
        /// </summary>
        [DllImport("Netapi32.dll", SetLastError = true, ExactSpelling = true)]
        static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// Represents session information of workstations.
        /// </summary>
        internal struct SESSION_INFO_502
        {
            /// <summary>
            /// The field order and types must match the native SESSION_INFO_502 layout. Both
            /// PtrToStructure and the stride computed from Marshal.SizeOf depend on it.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string sesi502_cname;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string sesi502_username;

            /// <summary>
            /// Together with the next two fields, these are uints. The two time fields are in
            /// seconds.
            /// </summary>
            public uint sesi502_num_opens;

            public uint sesi502_time;

            public uint sesi502_idle_time;

            public uint sesi502_user_flags;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string sesi502_cltype_name;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string sesi502_transport;
        };

        /// <summary>
        /// Represents all possible values of NET_API_STATUS.
        /// </summary>
        internal enum NERR : int
        {
            /// <summary>
            /// These are compared directly with the int returned by NetSessionEnum and
            /// NetSessionDel.
            /// </summary>
            NERR_Success = 0,
            ERROR_MORE_DATA = 234,
            ERROR_NO_BROWSER_SERVERS_FOUND = 6118,
            ERROR_INVALID_LEVEL = 0x7C,
            ERROR_ACCESS_DENIED = 5,
            ERROR_INVALID_PARAMETER = 0x57,
            ERROR_NOT_ENOUGH_MEMORY = 0x8,
            ERROR_NETWORK_BUSY = 0x36,
            ERROR_BAD_NETPATH = 0x35,
            ERROR_NO_NETWORK = 0x4C6,
            ERROR_INVALID_HANDLE_STATE = 0x649,
            ERROR_EXTENDED_ERROR = 0x4C8,
            /// <summary>
            /// The NERR codes below are offsets from this base. For example, NERR_BufTooSmall is
            /// 2100 + 23 = 2123.
            /// </summary>
            NERR_BASE = 2100,
            NERR_UnknownDevDir = (NERR_BASE + 16),
            NERR_DuplicateShare = (NERR_BASE + 18),
            NERR_BufTooSmall = (NERR_BASE + 23),
            NERR_ClientNameNotFound = (NERR_BASE + 212),
        }

        #endregion
    }
}
