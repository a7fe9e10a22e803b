/*
 * Queues log lines and group markers from any thread, and one background thread hands them to the
 * outputs registered in LogManager. Write and WriteLine format the text, take numbers from a
 * shared line counter under a reader-writer lock, and enqueue LogItemLine objects. LogGroup
 * enqueues begin and end markers. A QueueProcessor, created with the class, wakes each tick and
 * calls ProcessQueue, which keeps a group's items together and passes each line to the filters and
 * to the matching enabled outputs. Exceptions go straight to the outputs on the caller's thread
 * and are also queued as lines, and WaitForQueue polls until the queue drains or QueueMaxWait
 * passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelleFen.Util.Debugging;
using BelleFen.Util.Extensions;
using BelleFen.Util.Threading.Locks;

namespace BelleFen.Logging
{
    public static class Log
    {
        /// <summary>
        /// Owns the background thread that drains the log queue, and stops it when the domain
        /// unloads or the process exits.
        /// </summary>
        private class QueueProcessor : IDisposable
        {
            /// <summary>
            /// Stays unset while running; Dispose sets it so the worker's timed wait ends at once
            /// instead of after the tick.
            /// </summary>
            private readonly ManualResetEvent m_manualResetEventStartStop;
            private readonly Thread m_threadProcessor;
            /// <summary>
            /// Read by the worker loop on each pass; once true, the loop ends after its current
            /// wait.
            /// </summary>
            private bool m_stopProcessor;
            /// <summary>
            /// How long Dispose waits for the worker to finish before aborting it.
            /// </summary>
            private readonly TimeSpan m_stopWaitTimeout = TimeSpan.FromMinutes(1);
            /// <summary>
            /// Wait between queue passes, 50 ms by default; the worker reads it at the start of
            /// each wait, so a change applies from the next tick.
            /// </summary>
            private TimeSpan m_queueTickRate = TimeSpan.FromMilliseconds(50);

            internal QueueProcessor()
            {
                m_manualResetEventStartStop = new ManualResetEvent(false);
                m_threadProcessor = new Thread(DoWork);
                // A background thread does not keep the process alive; the shutdown handlers below
                // stop it in order.
                m_threadProcessor.IsBackground = true;
                m_threadProcessor.Start();

                // Either event calls Dispose, which signals the worker and waits for it.
                AppDomain.CurrentDomain.DomainUnload += OnShutdown;
                AppDomain.CurrentDomain.ProcessExit += OnShutdown;
            }

            public TimeSpan TickRate
            {
                get { return m_queueTickRate; }
                set
                {
                    // The accepted range is 0 to 10 seconds inclusive; 0 makes the worker poll
                    // with no wait between passes.
                    if (value.TotalSeconds > 10) throw new ArgumentOutOfRangeException("Queue Tick Rate cannot be greater than 10 seconds");
                    if (value.TotalMilliseconds < 0) throw new ArgumentOutOfRangeException("Queue Tick Rate cannot be less than 0 milliseconds");
                    m_queueTickRate = value;
                }
            }

            private void DoWork(object state)
            {
                while (!m_stopProcessor)
                {
                    try
                    {
                        // WaitOne returns false when the tick elapses without a signal, which is
                        // the normal case that starts a pass; true means Dispose signalled a stop.
                        if (!m_manualResetEventStartStop.WaitOne(m_queueTickRate))
                        {
                            // Rechecked because Dispose sets the flag before it signals the event,
                            // so a timeout that lands between those two steps skips the pass.
                            if (!m_stopProcessor) ProcessQueue();
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        // Nothing to do.
                    }
                    catch
                    {
                        // Any other exception is dropped, and the loop waits for the next tick
                        // before processing again.
                    }
                }
            }

            private void OnShutdown(object sender, EventArgs e)
            {
                Dispose();
            }

            public void Dispose()
            {
                AppDomain.CurrentDomain.DomainUnload -= OnShutdown;
                AppDomain.CurrentDomain.ProcessExit -= OnShutdown;

                // Stopping only applies while the thread still runs; otherwise only the event is
                // closed.
                if (m_threadProcessor.IsAlive)
                {
                    m_stopProcessor = true;
                    m_manualResetEventStartStop.Set();
                    // Join gives the current pass up to one minute to finish; after that the
                    // thread is aborted.
                    if (!m_threadProcessor.Join(m_stopWaitTimeout)) m_threadProcessor.Abort();
                }
                // The event is closed last, after the worker no longer waits on it.
                m_manualResetEventStartStop.Close();
            }
        }

        public const int MaxLineLength = 115;
        /// <summary>
        /// Each indent level becomes this many spaces in WriteLine, so indent 3 gives 6 spaces.
        /// </summary>
        public const int IndentLength = 2;

        public const LogLevels DefaultLogLevel = LogLevels.Normal;
        public const LogTypes DefaultLogType = LogTypes.Info;

        /// <summary>
        /// Guards the line counter; recursion is allowed because Write holds the write lock while
        /// GetNextLineNumber and SetCurrentLineNumber take it again.
        /// </summary>
        private static readonly ReaderWriterLockSlim m_readerWriterLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Shared between callers, which enqueue, and the processor thread, which dequeues.
        /// </summary>
        private static readonly SafeQueue<LogItemBase> m_queueLogItems = new SafeQueue<LogItemBase>();
        /// <summary>
        /// Initialising this field starts the worker thread when the Log class is first
        /// initialised.
        /// </summary>
        private static readonly QueueProcessor m_queueProcessor = new QueueProcessor();
        /// <summary>
        /// The longest time WaitForQueue waits, 15 seconds by default.
        /// </summary>
        private static TimeSpan m_queueMaxWait = TimeSpan.FromSeconds(15);
        /// <summary>
        /// The group whose items ProcessQueue is draining; an add-group marker sets it, the
        /// matching remove marker clears it, and null means no group is open.
        /// </summary>
        private static LogGroup m_logGroupCurrent = null;
        /// <summary>
        /// The last line number handed out; 0 means none yet, so the first reserved number is 1.
        /// </summary>
        private static long m_lineNumber = 0;

        public static TimeSpan QueueTickRate
        {
            get { return m_queueProcessor.TickRate; }
            set { m_queueProcessor.TickRate = value; }
        }

        public static TimeSpan QueueMaxWait
        {
            get { return m_queueMaxWait; }
            set
            {
                // The accepted range is 0 to 1 minute inclusive.
                if (value.TotalMinutes > 1) throw new ArgumentOutOfRangeException("Queue Max Wait cannot be greater than 1 minute");
                if (value.TotalMilliseconds < 0) throw new ArgumentOutOfRangeException("Queue Max Wait cannot be less than 0 milliseconds");
                m_queueMaxWait = value;
            }
        }

        /// <summary>
        /// Returns the last number handed out or set, not the next one.
        /// </summary>
        public static long GetCurrentLineNumber()
        {
            using (new LockRead(m_readerWriterLock))
            {
                return Interlocked.Read(ref m_lineNumber);
            }
        }

        /// <summary>
        /// A null number resets the counter to 0.
        /// </summary>
        private static void SetCurrentLineNumber(long? lineNumber)
        {
            using (new LockWrite(m_readerWriterLock))
            {
                Interlocked.Exchange(ref m_lineNumber, lineNumber ?? 0);
            }
        }

        /// <summary>
        /// Advances the counter and returns the new value, so 7 becomes 8. At long.MaxValue the
        /// counter is first reset to 0, so the next number wraps to 1.
        /// </summary>
        private static long GetNextLineNumber()
        {
            using (new LockWrite(m_readerWriterLock))
            {
                Interlocked.CompareExchange(ref m_lineNumber, 0, long.MaxValue);
                Interlocked.Increment(ref m_lineNumber);
                return Interlocked.Read(ref m_lineNumber);
            }
        }

        /// <summary>
        /// Called from the LogGroup constructor; the marker goes through the queue like a line, so
        /// group boundaries keep their place in the order.
        /// </summary>
        internal static void AddGroup(LogGroup group)
        {
            m_queueLogItems.Enqueue(new LogItemAddGroup(group));
        }

        /// <summary>
        /// Called from LogGroup.Dispose; processing this marker ends the group and lets items of
        /// other groups through again.
        /// </summary>
        internal static void RemoveGroup(LogGroup group)
        {
            m_queueLogItems.Enqueue(new LogItemRemoveGroup(group));
        }

        /// <summary>
        /// Write to the logger. Text spanning several lines is written as
        /// consecutive numbered lines.
        /// </summary>
        /// <param name="logLevel">Log Level to write</param>
        /// <param name="logType">Log Type to write</param>
        /// <param name="group">The log group the lines belong to</param>
        /// <param name="lineNumber">Override the line number for writing to log with this value; otherwise, it writes a 1-based line number</param>
        /// <param name="indent">The depth of the indenting - effective indent level is Level * LogBase.IndentLength</param>
        /// <param name="text">The text to write to the log</param>
        /// <param name="arg0">Format argument</param>
        /// <param name="arg1">Format argument</param>
        /// <param name="arg2">Format argument</param>
        /// <param name="arg3">Format argument</param>
        /// <param name="arg4">Format argument</param>
        /// <returns>Line number of the first line written</returns>
        public static long Write(LogGroup group = null, LogLevels logLevel = DefaultLogLevel, LogTypes logType = DefaultLogType, long? lineNumber = null,
            int indent = 0, string text = null, object arg0 = null, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
            string[] temp = null;
            // The split uses Environment.NewLine and drops empty entries, so blank lines vanish
            // and empty text gives no lines at all.
            try
            {
                // ReSharper disable CoVariantArrayConversion
                var formattedText = string.Format(text ?? string.Empty, arg0, arg1, arg2, arg3, arg4);
                // ReSharper restore CoVariantArrayConversion
                temp = formattedText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (FormatException)
            {
                // A malformed format string falls back to the raw text.
                temp = text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            }

            // One number per line is reserved for the whole call. With lines ["a","b","c"] and
            // next number 10, they are written as 10, 11, 12 and the counter ends at 12.
            var texts = temp;
            var textsLength = texts.Length;
            // With a caller-supplied number there is no reservation; each written line moves the
            // counter to that line's number, so number 40 with three lines leaves the counter at
            // 42.
            var reserveLineNumbers = lineNumber == null;
            if (reserveLineNumbers)
            {
                // The lock spans both steps, so no other caller can take a number inside this
                // block of lines.
                using (new LockWrite(m_readerWriterLock))
                {
                    lineNumber = GetNextLineNumber();
                    // With one line the number from GetNextLineNumber is already the counter
                    // value; with zero lines the number is still used up and returned.
                    if (textsLength > 1) SetCurrentLineNumber(lineNumber + textsLength - 1);
                }
            }
            for (var textIndex = 0; textIndex < textsLength; textIndex++)
            {
                var subtext = texts[textIndex];
                var subgroup = group;
                var sublogLevel = logLevel;
                var sublogType = logType;
                var subLineNumber = lineNumber;
                var offsetLineNumber = textIndex;
                var offsetLineSum = subLineNumber + offsetLineNumber;

                // Each line gets an explicit number, so WriteLine takes none from the counter; the
                // text is already formatted here, so no arguments are passed.
                WriteLine(subgroup, sublogLevel, sublogType, offsetLineSum, indent, subtext, null, null, null, null, null);
                if (!reserveLineNumbers) SetCurrentLineNumber(lineNumber + textIndex);
            }

            // The number of the first line, returned even when no line was written.
            return lineNumber.Value;
        }

        /// <summary>
        /// Write a single line to the logger.
        /// </summary>
        /// <param name="logLevel">Log Level to write</param>
        /// <param name="logType">Log Type to write</param>
        /// <param name="group">The log group the line belongs to</param>
        /// <param name="lineNumber">Override the line number for writing to log with this value; otherwise, it writes a 1-based line number</param>
        /// <param name="indent">The depth of the indenting - effective indent level is Level * LogBase.IndentLength</param>
        /// <param name="text">The text to write to the log</param>
        /// <param name="arg0">Format argument</param>
        /// <param name="arg1">Format argument</param>
        /// <param name="arg2">Format argument</param>
        /// <param name="arg3">Format argument</param>
        /// <param name="arg4">Format argument</param>
        /// <returns>Current line number</returns>
        public static long WriteLine(LogGroup group = null, LogLevels logLevel = DefaultLogLevel, LogTypes logType = DefaultLogType, long? lineNumber = null,
            int indent = 0, string text = null, object arg0 = null, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null)
        {
            // Leading spaces for the indent, so indent 2 gives four spaces.
            var indentText = new string(' ', indent * IndentLength);
            string formattedText = null;
            try
            {
                var args = new[] { arg0, arg1, arg2, arg3, arg4 };
                // Null or empty text yields only the indent; otherwise FormatWithLimits applies
                // the five arguments.
                formattedText = indentText + (string.IsNullOrEmpty(text) ? string.Empty : text.FormatWithLimits(args));
            }
            catch (FormatException)
            {
                // On a FormatException the text is kept unformatted, so the line is not lost.
                formattedText = indentText + (string.IsNullOrEmpty(text) ? string.Empty : text);
            }

            // Only a missing number draws from the shared counter.
            lineNumber = lineNumber ?? GetNextLineNumber();
            // The line is only queued here; outputs see it when the processor thread next drains
            // the queue.
            m_queueLogItems.Enqueue(new LogItemLine(group, logLevel, logType, lineNumber.Value, indent, formattedText));
            return lineNumber.Value;
        }

        /// <summary>
        /// Writes a formatted line at the default level and type.
        /// </summary>
        public static long WriteLine(string text, params object[] args)
        {
            // Arguments, when present, are applied here; otherwise the text is passed on as given.
            return WriteLine(null, DefaultLogLevel, DefaultLogType, null, 0, (args == null || args.Length == 0) ? text : text.FormatWithLimits(args));
        }

        /// <summary>
        /// Writes an exception at the default level.
        /// </summary>
        public static void WriteException(Exception exception)
        {
            WriteException(null, DefaultLogLevel, 0, exception);
        }

        public static void WriteException(LogGroup group = null, LogLevels logLevel = DefaultLogLevel, int indent = 0, Exception exception = null)
        {
            // Outputs receive the Exception object directly on this thread, before the text form
            // below goes through the queue.
            WriteExceptionToLogs(logLevel, exception);

            using (var stringWriter = new StringWriter())
            {
                // The exception's detail text is rendered into the writer and then written as
                // lines of type Exception.
                exception.WriteDetail(stringWriter);
                var text = stringWriter.ToString();

                // A new LogGroup enqueues its start marker now and its end marker when disposed,
                // so when no group is given, the detail lines stay together as one group.
                using (var randomLogGroup = new LogGroup())
                {
                    // Passing the detail as the argument to "{0}" stops braces in it from being
                    // read as format placeholders.
                    Write(group ?? randomLogGroup, logLevel, LogTypes.Exception, null, indent, "{0}", text);
                }
            }
        }

        public static bool IsQueueEmpty
        {
            get { return m_queueLogItems.IsEmpty; }
        }

        /// <summary>
        /// Counts the items not yet dequeued, lines and group markers alike.
        /// </summary>
        public static int QueueCount
        {
            get { return m_queueLogItems.Count; }
        }

        /// <summary>
        /// Called by the processor thread on each tick; it drains until the queue is empty or no
        /// eligible item remains.
        /// </summary>
        internal static void ProcessQueue()
        {
            while (!m_queueLogItems.IsEmpty)
            {
                // Grab an item from the queue
                var logItem = m_logGroupCurrent != null ? m_queueLogItems.Dequeue(li => li.Group != null && li.Group.Equals(m_logGroupCurrent)) : m_queueLogItems.Dequeue();
                // Dequeue returns null when a group is open and none of its items is queued yet;
                // the pass ends and resumes next tick while other items wait. A queue of [add A,
                // A1, B1, A2, remove A] writes begin A, A1, A2, end A, then B1.
                if (logItem == null) return; // This would be odd

                // Write it to the Logs
                if (logItem is LogItemLine)
                {
                    var itemLine = (LogItemLine)logItem;
                    WriteLineToLogs(itemLine);
                }
                else if (logItem is LogItemAddGroup)
                {
                    // An add marker opens its group; from now on only items of that group are
                    // taken.
                    m_logGroupCurrent = (logItem as LogItemAddGroup).Group;
                    BeginLogGroupToLogs(m_logGroupCurrent);
                }
                else if (logItem is LogItemRemoveGroup)
                {
                    // The end marker reaches the outputs before the group is cleared, after which
                    // other items flow again.
                    EndLogGroupToLogs(logItem.Group);
                    m_logGroupCurrent = null;
                }
            }
        }

        public static void WaitForQueue()
        {
            using (var timedBlock = new TimedBlock("Waiting for Log Queue"))
            {
                // Polls every 100 ms until the queue is empty or QueueMaxWait has passed, about 15
                // seconds at most by default, and returns quietly on timeout.
                while (!m_queueLogItems.IsEmpty && timedBlock.Elapsed <= m_queueMaxWait)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static void BeginLogGroupToLogs(LogGroup group)
        {
            // Group markers go to every enabled output that has not failed, with no level or type
            // filtering; an output that throws has its failure count raised.
            var logs = LogManager.Logs.Where(l => l.IsEnabled).Where(l => !l.IsFailed);
            foreach (var log in logs)
            {
                try
                {
                    log.BeginLogGroup(group);
                }
                catch
                {
                    log.IncrementFail();
                }
            }
        }

        private static void EndLogGroupToLogs(LogGroup group)
        {
            // Uses the same output selection and failure handling as the begin marker.
            var logs = LogManager.Logs.Where(l => l.IsEnabled).Where(l => !l.IsFailed);
            foreach (var log in logs)
            {
                try
                {
                    log.EndLogGroup(group);
                }
                catch
                {
                    log.IncrementFail();
                }
            }
        }

        private static void WriteLineToLogs(LogItemLine logItem)
        {
            // Filters receive every line before outputs are chosen, whatever its level or type;
            // LogFilterHandlers is a snapshot, so filters registered during this call apply from
            // the next line.
            foreach (var filter in LogManager.LogFilterHandlers)
            {
                try
                {
                    filter(logItem);
                }
                catch
                {
                    // A throwing filter is skipped so the line still reaches the outputs.
                }
            }

            // An output gets the line only if it is enabled, both flags match through HasFlag, and
            // it has not reached its failure limit.
            var logs = LogManager.Logs
                .Where(l => l.IsEnabled)
                .Where(l => EnumerationExtensions.HasFlag(l.LogLevel, logItem.LogLevel) && EnumerationExtensions.HasFlag(l.LogType, logItem.LogType))
                .Where(l => !l.IsFailed);
            foreach (var log in logs)
            {
                try
                {
                    log.WriteLine(logItem);
                }
                catch
                {
                    // Each failure counts toward FailMax; once it is reached, IsFailed drops this
                    // output from later selections.
                    log.IncrementFail();
                }
            }
        }

        private static void WriteExceptionToLogs(LogLevels logLevel, Exception exception)
        {
            // Only the level is matched; no log type filter is applied to exception objects.
            var logs = LogManager.Logs
                .Where(l => l.IsEnabled)
                .Where(l => EnumerationExtensions.HasFlag(l.LogLevel, logLevel))
                .Where(l => !l.IsFailed);
            foreach (var log in logs)
            {
                try
                {
                    log.WriteException(exception);
                }
                catch
                {
                    log.IncrementFail();
                }
            }
        }
    }
}
