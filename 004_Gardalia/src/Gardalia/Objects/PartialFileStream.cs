/*
 * Presents a read-only, seekable view over a base stream built from a list of FileHashItem
 * segments. Each segment gives an Offset into the base stream and a Size, and the segments are
 * joined end to end in list order. Read copies from the current segment, sets the base stream
 * position before each copy, and moves to the next segment when one runs out. Seek maps a logical
 * position to a segment and physical offset through CalcPhysicalPosition, which also sets the
 * shared segment index. Closing or disposing this stream also closes the base stream.
 */
namespace Gardalia.Objects {
    using System;
    using System.IO;

    public class PartialFileStream : Stream {
        /// <summary>
        /// Sum of all segment sizes, computed once in the constructor.
        /// </summary>
        private long _length;
        private long _position;
        private Stream _fs;
        private FileHashItem[] _hashlist;

        private int _currenthashindex;
        /// <summary>
        /// Bytes already consumed in the current segment; Read sets the base stream to the segment
        /// Offset plus this value before each copy.
        /// </summary>
        private long _currenthashoffset;
        private long _currenthashsize;
        private FileHashItem _currenthashitem;
        private long _physicalposition;


        /// <summary>
        /// The hash list needs at least one item, because SwitchHash(0) indexes it and throws on an
        /// empty array.
        /// </summary>
        public PartialFileStream(Stream basestream, FileHashItem[] hashlist) {
            _fs = basestream;
            _hashlist = hashlist;
            _position = 0;
            _physicalposition = 0;
            CalcLength();
            SwitchHash(0);
        }

        private void CalcLength() {
            _length = 0;
            foreach (FileHashItem item in _hashlist) {
                _length += item.Size;
            }
        }

        /// <summary>
        /// Restarts at the first byte of the segment, so callers that need a mid-segment offset,
        /// like Seek, must set _currenthashoffset afterwards.
        /// </summary>
        private void SwitchHash(int index) {
            _currenthashindex = index;
            _currenthashitem = _hashlist[index];
            _currenthashoffset = 0;
            _currenthashsize = _currenthashitem.Size;
        }

        private int internalphysicalread(long offset, int len) {
            return 0;
        }

        private long CalcPhysicalPosition(long position) {
            long checkposition = 0;
            int checkindex = 0;
            long res = 0;

            foreach (FileHashItem item in _hashlist) {
                if (position >= checkposition && position <= (checkposition + item.Size)) {
                    // Setting the shared index here is a side effect that Seek depends on when it
                    // calls SwitchHash next.
                    _currenthashindex = checkindex;

                    // Example: with items of 4096 and 1000 bytes, position 5000 gives offset 904
                    // in the second item, and position 4096 gives offset 4096 in the first. The
                    // offset is added to the matched item's Offset.
                    long offset = position - checkposition;
                    res = item.Offset + offset;
                    return res;
                }

                checkindex++;
                checkposition += item.Size;
            }

            // Negative positions and positions past the total length match no item and end here.
            throw new Exception("out of range!");
        }

        public override long Length {
            get {
                return _length;
            }
        }

        public override long Position {
            get {
                return _position;
            }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override bool CanRead {
            get {
                return true;
            }
        }

        public override bool CanSeek {
            get {
                return true;
            }
        }

        public override bool CanWrite {
            get {
                return false;
            }
        }

        public override void Flush() { }

        public override int Read(byte[] buffer, int offset, int count) {
            int len = count;
            int outpos = offset;
            int read = 0;
            int res = 0;

            while (len > 0) {
                long left = _currenthashsize - _currenthashoffset;
                // If the current segment holds enough bytes, the whole remaining request is served
                // from it.
                if (left >= len) {
                    read = len;
                    _fs.Position = _currenthashitem.Offset + _currenthashoffset;
                    _fs.Read(buffer, outpos, read);
                    outpos += read;
                    _currenthashoffset += read;
                    len -= read;
                    res += read;
                } else {
                    // Example: with 100 bytes left in the segment and 300 requested, this copies
                    // 100, len drops to 200, and the loop continues in the next segment.
                    read = (int)left;
                    _fs.Position = _currenthashitem.Offset + _currenthashoffset;
                    _fs.Read(buffer, outpos, read);
                    outpos += read;
                    len -= read;
                    res += read;
                    _currenthashoffset += read;
                    // At the last segment the loop stops early, so the result can be smaller than
                    // count.
                    if (_currenthashindex + 1 >= _hashlist.Length) {
                        break;
                    }
                    SwitchHash(++_currenthashindex);
                }
            }

            _position += res;
            return res;
        }

        public override long Seek(long offset, SeekOrigin origin) {
            long newpos = _position;
            switch (origin) {
                case SeekOrigin.Begin:
                    newpos = offset;
                    break;

                case SeekOrigin.Current:
                    newpos = _position + offset;
                    break;

                case SeekOrigin.End:
                    newpos = _length + offset;
                    break;
            }

            _physicalposition = CalcPhysicalPosition(newpos);
            // SwitchHash resets the offset to zero, so the next line recovers the in-segment
            // offset from the physical position. Example: a segment with Offset 8192 that matches
            // at physical position 9192 gives an offset of 1000.
            SwitchHash(_currenthashindex);
            _currenthashoffset = _physicalposition - _currenthashitem.Offset;
            _fs.Position = _physicalposition;
            _position = newpos;
            return _position;
        }

        public override void SetLength(long value) {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The base stream is closed with this wrapper, so callers must not go on using it.
        /// </summary>
        public override void Close() {
            base.Close();
            if (_fs != null) { _fs.Close(); }
        }

        protected override void Dispose(bool disposing) {
            // Setting _fs to null afterwards means a second Dispose call skips the base stream.
            if (_fs != null) {
                _fs.Close();
                _fs.Dispose();
                _fs = null;
            }

            base.Dispose(disposing);
        }
    }
}
