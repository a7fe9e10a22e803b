using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// The features and branding the server enables for an account (GetAccountSettings). An
    /// account without settings gets the defaults: nothing enabled, empty strings.
    /// </summary>
    public class AccountSettings : ITransmittable
    {
        public AccountSettings()
        {
            Domain = "";
            SupportEmail = "";
        }

        public AccountSettings(byte[] data)
        {
            Unpack(data);
        }

        public string Domain { get; set; }
        public string SupportEmail { get; set; }
        public bool BackupEnabled { get; set; }
        public bool GardaliaEnabled { get; set; }
        public bool TeamFoldersEnabled { get; set; }
        public bool SharingEnabled { get; set; }

        #region ITransmittable Members

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(Domain ?? "");
                    bw.Write(SupportEmail ?? "");
                    bw.Write(BackupEnabled);
                    bw.Write(GardaliaEnabled);
                    bw.Write(TeamFoldersEnabled);
                    bw.Write(SharingEnabled);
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
                    Domain = br.ReadString();
                    SupportEmail = br.ReadString();
                    BackupEnabled = br.ReadBoolean();
                    GardaliaEnabled = br.ReadBoolean();
                    TeamFoldersEnabled = br.ReadBoolean();
                    SharingEnabled = br.ReadBoolean();
                }
            }
        }

        #endregion
    }
}
