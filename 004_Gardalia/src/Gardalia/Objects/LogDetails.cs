/*
 * Carries a diagnostic report (sizes, a restart flag, a message, machine and runtime details, and
 * contact fields) and converts it to and from a byte array through ITransmittable. Pack writes
 * every field with BinaryWriter in one fixed order, and Unpack reads them back in that same order,
 * so the two methods must change together. The byte-array constructor just calls Unpack. The other
 * constructor fills everything except the current size. Unpack also accepts a payload that ends
 * after the browser string and gives the last four fields default values.
 */
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    public class LogDetails : ITransmittable
    {
        /// <summary>
        /// Only Unpack or the CurrentSize setter changes this. Otherwise it stays 0, and Pack still
        /// writes it first.
        /// </summary>
        private long _currentsize;
        private long _totalsize;
        private bool _restart;
        private string _message;

        private string _windowsversion;
        private string _cpuinformation;
        private long _workingset;
        private string _runtimeversion;
        private long _diskfreespace;
        private string _browserversion;

        /// <summary>
        /// CurrentSize is not a parameter here and stays 0 until the caller sets it.
        /// </summary>
        public LogDetails(long totalsize, bool restart, string message, string windowsversion, string cpuinformation, long workingset, string runtimeversion, long diskfreespace, string browserversion, string subject, string contactName, string contactEmail, bool hasLogFile)
        {
            _totalsize = totalsize;
            _restart = restart;
            _message = message;
            _windowsversion = windowsversion;
            _cpuinformation = cpuinformation;
            _workingset = workingset;
            _runtimeversion = runtimeversion;
            _diskfreespace = diskfreespace;
            _browserversion = browserversion;
            Subject = subject;
            ContactName = contactName;
            ContactEmail = contactEmail;
            HasLogFile = hasLogFile;
        }

        /// <summary>
        /// Any exception from Unpack, such as EndOfStreamException on a truncated array, passes out
        /// of this constructor and leaves no object.
        /// </summary>
        public LogDetails(byte[] data)
        {
            this.Unpack(data);
        }

        public long CurrentSize
        {
            get
            {
                return _currentsize;
            }
            set
            {
                _currentsize = value;
            }
        }

        public long TotalSize
        {
            get
            {
                return _totalsize;
            }
            set
            {
                _totalsize = value;
            }
        }

        public bool Restart
        {
            get
            {
                return _restart;
            }
            set
            {
                _restart = value;
            }
        }

        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
            }
        }

        public string WindowsVersion
        {
            get
            {
                return _windowsversion;
            }
            set
            {
                _windowsversion = value;
            }
        }

        public string CPUInformation
        {
            get
            {
                return _cpuinformation;
            }
            set
            {
                _cpuinformation = value;
            }
        }

        public long WorkingSet
        {
            get
            {
                return _workingset;
            }
            set
            {
                _workingset = value;
            }
        }

        public string RuntimeVersion
        {
            get
            {
                return _runtimeversion;
            }
            set
            {
                _runtimeversion = value;
            }
        }

        public long DiskFreeSpace
        {
            get
            {
                return _diskfreespace;
            }
            set
            {
                _diskfreespace = value;
            }
        }

        public string Browser
        {
            get
            {
                return _browserversion;
            }
            set
            {
                _browserversion = value;
            }
        }

        public string Subject { get; set; }

        public string ContactName { get; set; }

        public string ContactEmail { get; set; }

        public bool HasLogFile { get; set; }

        /// <summary>
        /// Every string field, including Subject and the contact fields, must be non-null, because
        /// BinaryWriter.Write(string) throws on null. Strings are stored as UTF-8 with a length
        /// prefix, longs as 8 bytes and bools as 1 byte. So the payload always starts with 17
        /// bytes: two longs, then the restart flag.
        /// </summary>
        public byte[] Pack()
        {
            using (MemoryStream data = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(data))
                {
                    writer.Write(_currentsize);
                    writer.Write(_totalsize);
                    writer.Write(_restart);
                    writer.Write(_message);
                    writer.Write(_windowsversion);
                    writer.Write(_cpuinformation);
                    writer.Write(_workingset);
                    writer.Write(_runtimeversion);
                    writer.Write(_diskfreespace);
                    writer.Write(_browserversion);
                    writer.Write(Subject);
                    writer.Write(ContactName);
                    writer.Write(ContactEmail);
                    writer.Write(HasLogFile);
                }
                // The writer was disposed at the end of its block, which flushes it into the
                // stream. MemoryStream.ToArray still returns the full contents after the stream is
                // closed.
                return data.ToArray();
            }
        }

        /// <summary>
        /// The reads must follow Pack's write order and types exactly. Reading one field out of
        /// place shifts every later field and usually ends in garbage values or an
        /// EndOfStreamException.
        /// </summary>
        public void Unpack(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    _currentsize = reader.ReadInt64();
                    _totalsize = reader.ReadInt64();
                    _restart = reader.ReadBoolean();
                    _message = reader.ReadString();
                    _windowsversion = reader.ReadString();
                    _cpuinformation = reader.ReadString();
                    _workingset = reader.ReadInt64();
                    _runtimeversion = reader.ReadString();
                    _diskfreespace = reader.ReadInt64();
                    _browserversion = reader.ReadString();
                    // Any bytes left after the browser string are taken to mean the four trailing
                    // fields are present. If only part of them is there, the reads below still
                    // throw.
                    if (stream.Position < stream.Length)
                    {
                        Subject = reader.ReadString();
                        ContactName = reader.ReadString();
                        ContactEmail = reader.ReadString();
                        HasLogFile = reader.ReadBoolean();
                    }
                    else
                    {
                        // The payload ended right after the browser string, so the contact fields
                        // become empty strings rather than null. This keeps a later Pack call from
                        // throwing.
                        Subject = ContactName = ContactEmail = string.Empty;
                        // When the trailing fields are absent, the report is treated as having a
                        // log file.
                        HasLogFile = true;
                    }
                }
            }
        }
    }
}
