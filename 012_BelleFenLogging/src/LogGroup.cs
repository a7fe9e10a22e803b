/*
 * Marks a group of log lines: creating one queues its start in Log and disposing it queues its
 * end, so it belongs in a using block; two groups are equal only when their random GUIDs match.
 */
using System;

namespace BelleFen.Logging
{
    [Serializable]
    public sealed class LogGroup : IEquatable<LogGroup>, IDisposable
    {
        private readonly Guid m_guid = Guid.NewGuid();

        public LogGroup()
        {
            Log.AddGroup(this);
        }

        internal Guid GroupGuid
        {
            get { return m_guid; }
        }

        public override bool Equals(object obj)
        {
            var other = (LogGroup)obj;
            return Equals(other);
        }

        public bool Equals(LogGroup other)
        {
            return m_guid.Equals(other.m_guid);
        }

        public void Dispose()
        {
            Log.RemoveGroup(this);
        }
    }
}
