using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// The account the server returns on a log-in (LoginSuccess, InvalidClientIdent,
    /// InvalidAccount) and in share member lists.
    /// </summary>
    public class Account : ITransmittable
    {
        public Account()
        {
        }

        public Account(byte[] data)
        {
            Unpack(data);
        }

        public int Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string SubDomain { get; set; }
        public int BrandId { get; set; }
        public string AutoLogin { get; set; }
        public AccountType Type { get; set; }
        public AccountStatus Status { get; set; }

        public bool IsBusinessUser
        {
            get { return Type == AccountType.BusinessUser || Type == AccountType.BusinessMaster; }
        }

        #region ITransmittable Members

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(Id);
                    bw.Write(Username ?? "");
                    bw.Write(Password ?? "");
                    bw.Write(FirstName ?? "");
                    bw.Write(LastName ?? "");
                    bw.Write(SubDomain ?? "");
                    bw.Write(BrandId);
                    bw.Write(AutoLogin ?? "");
                    bw.Write((short)Type);
                    bw.Write((short)Status);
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
                    Id = br.ReadInt32();
                    Username = br.ReadString();
                    Password = br.ReadString();
                    FirstName = br.ReadString();
                    LastName = br.ReadString();
                    SubDomain = br.ReadString();
                    BrandId = br.ReadInt32();
                    AutoLogin = br.ReadString();
                    Type = (AccountType)br.ReadInt16();
                    Status = (AccountStatus)br.ReadInt16();
                }
            }
        }

        #endregion
    }
}
