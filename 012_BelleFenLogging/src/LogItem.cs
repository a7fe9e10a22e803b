/*
 * Defines the items that pass through Log's queue. Each item records its group, a fresh GUID used
 * for equality, and the UTC time it was created, which is when it was queued rather than written.
 * Line items carry level, type, number, indent and text, with the text kept as LZ4-compressed
 * UTF-8. Group items are bare markers told apart by their type.
 */
using System;
using BelleFen.Util.Compression.LZ4;
using BelleFen.Util.Extensions;

namespace BelleFen.Logging
{
    public abstract class LogItemBase : IEquatable<LogItemBase>
    {
        private readonly LogGroup m_group;
        private readonly Guid m_guid = Guid.NewGuid();
        private readonly DateTime m_timeStampUtc;

        protected LogItemBase(LogGroup group)
        {
            m_group = group;
            m_timeStampUtc = DateTime.UtcNow;
        }

        public Guid LogItemGuid
        {
            get { return m_guid; }
        }

        public LogGroup Group
        {
            get { return m_group; }
        }

        public DateTime TimeStampUtc
        {
            get { return m_timeStampUtc; }
        }

        public override bool Equals(object obj)
        {
            LogItemBase other = (LogItemBase) obj;
            return Equals(other);
        }

        /// <summary>
        /// Two items are equal only when they are the same item, which lets SafeQueue remove
        /// exactly the item it found.
        /// </summary>
        public bool Equals(LogItemBase other)
        {
            return m_guid.Equals(other.m_guid);
        }
    }

    public class LogItemLine : LogItemBase
    {
        private readonly LogLevels m_logLevel;
        private readonly LogTypes m_logType;
        private readonly long m_lineNumber;
        private readonly int m_indent;
        private int m_textLength;
        /// <summary>
        /// Compressed bytes; m_textLength keeps the uncompressed size, which decoding needs.
        /// "héllo" is 6 UTF-8 bytes, so m_textLength is 6.
        /// </summary>
        private byte[] m_textBytes;

        internal LogItemLine(LogGroup group, LogLevels logLevel, LogTypes logType, long lineNumber, int indent, string text)
            : base(group)
        {
            m_logLevel = logLevel;
            m_logType = logType;
            m_lineNumber = lineNumber;
            m_indent = indent;
            Text = text;
        }

        public LogLevels LogLevel
        {
            get { return m_logLevel; }
        }

        public LogTypes LogType
        {
            get { return m_logType; }
        }

        public long LineNumber
        {
            get { return m_lineNumber; }
        }

        public int Indent
        {
            get { return m_indent; }
        }

        public string Text
        {
            get
            {
                // Each read decodes again, so repeated reads of Text repeat the work.
                var tempBytes = LZ4Codec.Decode(m_textBytes, 0, m_textBytes.Length, m_textLength);
                return System.Text.Encoding.UTF8.GetString(tempBytes);
            }
            set
            {
                var tempBytes = System.Text.Encoding.UTF8.GetBytes(value);
                m_textLength = tempBytes.Length;
                m_textBytes = LZ4Codec.Encode(tempBytes, 0, m_textLength);
            }
        }
    }

    /// <summary>
    /// Start-of-group marker; ProcessQueue opens its group when it dequeues one.
    /// </summary>
    internal class LogItemAddGroup : LogItemBase
    {
        internal LogItemAddGroup(LogGroup group)
            : base(group)
        {
        }
    }

    internal class LogItemRemoveGroup : LogItemBase
    {
        internal LogItemRemoveGroup(LogGroup group)
            : base(group)
        {
        }
    }
}
