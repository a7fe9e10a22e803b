/*
 * Serves as the base for log outputs. Log chooses outputs by IsEnabled, the LogLevel and LogType
 * flags, and IsFailed, then calls the virtual hooks, which do nothing unless overridden. Derived
 * outputs report lines through IncrementLinesWritten, and Log raises the failure count whenever a
 * hook throws. An output that reaches FailMax failures stops being used, and its count clears when
 * FailCount is read four hours or more after the last failure.
 */
using System;
using System.IO;
using System.Threading;

namespace BelleFen.Logging
{
    public abstract class LogBase : IDisposable
    {
        /// <summary>
        /// Default flags; Log checks each item's level and type against these with HasFlag.
        /// </summary>
        private LogLevels m_logLevel = LogLevels.Critical | LogLevels.Minimal | LogLevels.Limited | LogLevels.Normal;
        private LogTypes m_logType = LogTypes.Info | LogTypes.Notice | LogTypes.Warning | LogTypes.Exception | LogTypes.Header | LogTypes.Background;
        private long m_linesWritten;

        private long m_failMax = 100;
        private long m_failCount;
        private DateTime? m_failLast = null;
        private DateTime? m_failReset = null;
        /// <summary>
        /// After this long without a new failure, reading FailCount resets the count.
        /// </summary>
        private TimeSpan m_failResetInterval = TimeSpan.FromHours(4);

        protected LogBase()
        {
        }

        public string Name
        {
            // Taken from the runtime type, so each derived class reports its own full name.
            get { return GetType().FullName; }
        }

        public virtual string Description
        {
            get { return string.Empty; }
        }

        public virtual string AdditionalInformation
        {
            get
            {
                using (var stringWriter = new StringWriter())
                {
                    // Only nonzero values are listed, and counts use thousands separators, so
                    // 12345 shows as 12,345.
                    if (LinesWritten != 0) stringWriter.WriteLine("Lines Written: {0:#,##0}", LinesWritten);
                    if (FailCount != 0) stringWriter.WriteLine("Fail Count: {0:#,##0} / {1:#,##0}", FailCount, FailMax);
                    if (m_failLast.HasValue) stringWriter.WriteLine("Fail Last: {0}", m_failLast.Value);
                    if (m_failReset.HasValue) stringWriter.WriteLine("Fail Reset: {0}", m_failReset.Value);
                    return stringWriter.ToString();
                }
            }
        }

        public virtual bool IsEnabled
        {
            get { return true; }
        }

        public virtual LogLevels LogLevel
        {
            get { return m_logLevel; }
            set { m_logLevel = value; }
        }

        public virtual LogTypes LogType
        {
            get { return m_logType; }
            set { m_logType = value; }
        }

        public long LinesWritten
        {
            get { return Interlocked.Read(ref m_linesWritten); }
        }

        /// <summary>
        /// Log calls these hooks from its processor thread for queued items, except WriteException,
        /// which runs on the thread that logs the exception.
        /// </summary>
        protected internal virtual void BeginLogGroup(LogGroup logGroup)
        {
        }

        protected internal virtual void WriteException(Exception exception)
        {
        }

        protected internal virtual void WriteLine(LogItemLine logItem)
        {
        }

        protected internal virtual void EndLogGroup(LogGroup logGroup)
        {
        }

        protected void IncrementLinesWritten(long numberOfLines = 1)
        {
            Interlocked.Add(ref m_linesWritten, numberOfLines);
        }

        public bool IsFailed
        {
            // Reads the raw count, so a failed output stays failed until something reads FailCount
            // and triggers the reset.
            get { return Interlocked.Read(ref m_failCount) >= Interlocked.Read(ref m_failMax); }
        }

        public long FailMax
        {
            get { return Interlocked.Read(ref m_failMax); }
            set { Interlocked.Exchange(ref m_failMax, value); }
        }

        public long FailCount
        {
            get
            {
                if (Interlocked.Read(ref m_failCount) != 0)
                {
                    // The count resets when no failure time is recorded or the last failure is at
                    // least four hours old; with FailMax 100, an output with 100 failures stays
                    // failed until such a read.
                    if (!m_failLast.HasValue || (DateTime.Now - m_failLast.Value) >= m_failResetInterval)
                    {
                        Interlocked.Exchange(ref m_failCount, 0);
                        m_failReset = DateTime.Now;
                    }
                }
                return Interlocked.Read(ref m_failCount);
            }
        }

        internal void IncrementFail()
        {
            m_failLast = DateTime.Now;
            Interlocked.Increment(ref m_failCount);
        }

        public virtual void Dispose()
        {
        }
    }
}
