using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// A computer registered on an account: the server's unique id for it, the label the user
    /// sees (the machine name) and the computer's own identifier.
    /// </summary>
    public class Client : ITransmittable
    {
        public Client(string label)
        {
            Label = label;
            UniqueId = "";
            CompIdent = "";
        }

        public Client(byte[] data)
        {
            Unpack(data);
        }

        public string UniqueId { get; set; }
        public string Label { get; set; }
        public string CompIdent { get; set; }

        #region ITransmittable Members

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(UniqueId ?? "");
                    bw.Write(Label ?? "");
                    bw.Write(CompIdent ?? "");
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
                    UniqueId = br.ReadString();
                    Label = br.ReadString();
                    CompIdent = br.ReadString();
                }
            }
        }

        #endregion
    }
}
