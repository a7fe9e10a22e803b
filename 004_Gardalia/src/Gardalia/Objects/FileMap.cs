/*
 * Splits a file of known size into byte ranges handed out under fresh ids, tracks bytes finished,
 * and can save and reload unfinished ranges. GetNextChunk first reuses queued ranges, then cuts
 * new ones from the position onward. FinaliseChunk and AdvanceChunk report progress on a range.
 * Both SaveFileMap and the locked methods use one lock on the remaining list.
 */
using System;
using System.Collections;
using System.IO;

namespace Gardalia.Objects
{
    public class FileMap
    {
        /// <summary>
        /// Lower bound on the length of new chunks.
        /// </summary>
        internal const long CHUNK_SIZE = 524288;
        private readonly long CHUNKLENGTH;
        private long _currentsize = 0;
        private long _filesize;
        private long _position;
        private readonly ArrayList RemainingChunks = new ArrayList();
        private readonly Hashtable InProcessChunks = new Hashtable();

        public FileMap(long filesize, int connections)
        {
            // Example: 10,000,000 bytes over 4 connections gives 2,500,000-byte chunks. 1,000,000
            // bytes over 4 gives 250,000, which is raised to 524,288, so that file is cut into
            // 524,288 and 475,712 bytes. Zero connections throws DivideByZeroException here.
            CHUNKLENGTH = Math.Max(CHUNK_SIZE, filesize/connections);
            _position = 0;
            _currentsize = 0;
            _filesize = filesize;
        }

        public FileMap(byte[] data, long filesize, double connections)
        {
            _filesize = filesize;
            LoadFileMap(data);
            // Must follow LoadFileMap, since only the bytes not yet finished are divided among the
            // connections.
            CHUNKLENGTH = (long) Math.Max((double) CHUNK_SIZE, (_filesize - _currentsize)/connections);
        }

        public long CurrentSize
        {
            get { return _currentsize; }
        }

        public long FileSize
        {
            get { return _filesize; }
        }

        public long Position
        {
            get { return _position; }
        }

        public string GetNextChunk(out long offset, out long length)
        {
            offset = 0;
            length = 0;
            lock (RemainingChunks.SyncRoot)
            {
                if (RemainingChunks.Count > 0)
                {
                    MapNode node = (MapNode)RemainingChunks[0];
                    RemainingChunks.RemoveAt(0);
                    offset = node.Offset;
                    length = node.Length;
                    string _id = Guid.NewGuid().ToString("N");
                    InProcessChunks.Add(_id, node);
                    return _id;
                }
                // Returns an empty string once the queue is empty and the position has reached the
                // file size, even while chunks are still in process.
                if (_position < _filesize)
                {
                    offset = _position;
                    length = (_filesize - _position) > CHUNKLENGTH ? CHUNKLENGTH : _filesize - _position;
                    _position += length;
                    MapNode node = new MapNode(offset, length);
                    string _id = Guid.NewGuid().ToString("N");
                    InProcessChunks.Add(_id, node);
                    return _id;
                }
                return "";
            }
        }

        public void FinaliseChunk(string guid)
        {
            lock (RemainingChunks.SyncRoot)
            {
                if (InProcessChunks.ContainsKey(guid))
                {
                    MapNode node = (MapNode)InProcessChunks[guid];
                    InProcessChunks.Remove(guid);
                    // Adds what is left of the range. A 524,288-byte chunk advanced by 200,000
                    // adds 324,288 here, so 524,288 in total.
                    _currentsize += node.Length;
                }
            }
        }

        public void AdvanceChunk(string guid, long length)
        {
            lock (RemainingChunks.SyncRoot)
            {
                if (InProcessChunks.ContainsKey(guid))
                {
                    MapNode node = (MapNode)InProcessChunks[guid];
                    node.Length -= length;
                    node.Offset += length;
                    // MapNode is a struct, so the cast yields a copy. Storing it back is what
                    // keeps the shortened range.
                    InProcessChunks[guid] = node;
                    _currentsize += length;
                }
            }
        }

        public byte[] SaveFileMap()
        {
            lock (RemainingChunks.SyncRoot)
            {
                lock (InProcessChunks.SyncRoot)
                {
                    // In-process ranges, including leftovers after AdvanceChunk, return to the
                    // queue. Ids issued before this call are forgotten, so later calls with them
                    // do nothing.
                    foreach (string key in InProcessChunks.Keys)
                    {
                        RemainingChunks.Add(InProcessChunks[key]);
                    }
                    InProcessChunks.Clear();
                }
                using (MemoryStream buffer = new MemoryStream())
                {
                    using (BinaryWriter writer = new BinaryWriter(buffer))
                    {
                        writer.Write(_position);
                        writer.Write(RemainingChunks.Count);
                        foreach (MapNode node in RemainingChunks)
                        {
                            writer.Write(node.Offset);
                            writer.Write(node.Length);
                        }
                        writer.Close();
                    }
                    return buffer.ToArray();
                }
            }
        }

        public void LoadFileMap(byte[] data)
        {
            using (MemoryStream buffer = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(buffer))
                {
                    _position = reader.ReadInt64();
                    // Finished bytes equal the position minus all saved ranges: a position of
                    // 3,000,000 with ranges totalling 1,000,000 gives 2,000,000.
                    _currentsize = _position;
                    int len = reader.ReadInt32();
                    for (int ctr = 0; ctr < len; ctr++)
                    {
                        long offset = reader.ReadInt64();
                        long length = reader.ReadInt64();
                        RemainingChunks.Add(new MapNode(offset, length));
                        _currentsize -= length;
                    }
                }
            }
        }

        private struct MapNode
        {
            public long Offset;
            public long Length;

            public MapNode(long offset, long length)
            {
                Offset = offset;
                Length = length;
            }
        }
    }
}
