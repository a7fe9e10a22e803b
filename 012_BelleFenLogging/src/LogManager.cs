/*
 * Holds the set of log outputs and the named filters that Log uses when writing. The outputs are
 * created once, in the static constructor, from the LogBase types that CecilClassLoader finds in
 * the application's base directory, and this class never changes the set afterwards. Filters can
 * be added and removed at any time under a reader-writer lock, and Log reads them as a copied
 * array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelleFen.Util.Dynamic;
using BelleFen.Util.Threading.Locks;

namespace BelleFen.Logging
{
    public static class LogManager
    {
        private class LogFilter
        {
            private readonly string m_name;
            private readonly LogFilterHandler m_handler;

            public LogFilter(string name, LogFilterHandler handler)
            {
                m_name = name;
                m_handler = handler;
            }

            public string Name
            {
                get { return m_name; }
            }

            public LogFilterHandler Handler
            {
                get { return m_handler; }
            }
        }

        private static readonly HashSet<LogBase> m_logs;
        private static readonly ReaderWriterLockSlim m_readerWriterLockFilters;
        private static readonly HashSet<LogFilter> m_filters;

        static LogManager()
        {
            m_logs = new HashSet<LogBase>();
            m_readerWriterLockFilters = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
            m_filters = new HashSet<LogFilter>();

            var directory = AppDomain.CurrentDomain.BaseDirectory;
            // Only the top directory is searched, not its subfolders.
            var logs = CecilClassLoader.LoadDynamicClasses<LogBase>(directory, System.IO.SearchOption.TopDirectoryOnly, false);
            foreach (var log in logs)
            {
                m_logs.Add(log);
            }
        }

        public static IEnumerable<LogBase> Logs
        {
            get
            {
                // Returns the live set without a lock; nothing here adds to it after the static
                // constructor.
                return m_logs;
            }
        }

        public static void RegisterFilter(string name, LogFilterHandler handler)
        {
            using (new LockWrite(m_readerWriterLockFilters))
            {
                // LogFilter does not override equality, so registering the same name twice keeps
                // both handlers.
                m_filters.Add(new LogFilter(name, handler));
            }
        }

        public static void UnregisterFilter(string name)
        {
            using (new LockWrite(m_readerWriterLockFilters))
            {
                // Removes every filter with that name, ignoring case.
                m_filters.RemoveWhere(lf => lf.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            }
        }

        internal static IEnumerable<LogFilterHandler> LogFilterHandlers
        {
            get
            {
                using (new LockRead(m_readerWriterLockFilters))
                {
                    // Copied to an array inside the read lock, so callers iterate a snapshot while
                    // others register or unregister.
                    return m_filters.Select(lf => lf.Handler).ToArray();
                }
            }
        }
    }
}
