using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// Where to open a data stream (a DataConnection reply): the server's address (empty for the
    /// one already in use), its port and the identifier the client sends first.
    /// </summary>
    public class ConnectionDetails : ITransmittable
    {
        public ConnectionDetails(string ip, int port, string identifier)
        {
            IP = ip;
            Port = port;
            Identifier = identifier;
        }

        public ConnectionDetails(byte[] data)
        {
            Unpack(data);
        }

        public string IP { get; set; }
        public int Port { get; set; }
        public string Identifier { get; set; }

        #region ITransmittable Members

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(IP ?? "");
                    bw.Write(Port);
                    bw.Write(Identifier ?? "");
                }
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    IP = br.ReadString();
                    Port = br.ReadInt32();
                    Identifier = br.ReadString();
                }
            }
        }

        #endregion
    }
}
