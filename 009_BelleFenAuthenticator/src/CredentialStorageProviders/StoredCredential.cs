/*
 * Abstract credential record for the storage providers. Key, server, domain, username and creation
 * time are fixed at construction. The password is held as a SecureString and converted back to a
 * plain string on every Password read. Identity rests on Key alone.
 */
using System;
using System.Net;
using System.Text;
using BelleFen.Util.Cryptography;
using BelleFen.Util.Extensions;

namespace BelleFen.Authenticator.CredentialStorageProviders
{
    public abstract class StoredCredential : IDisposable
    {
        private readonly string m_key;
        private readonly string m_server;
        private readonly string m_domain;
        private readonly string m_username;
        private readonly System.Security.SecureString m_password;
        private readonly DateTime m_created;

        #region Constructors

        protected StoredCredential(string key, string server, string username, string password, string domain, DateTime created)
        {
            m_key = key;
            m_server = server;
            m_domain = domain;
            m_username = username;
            m_password = Strings.CreateSecureString(password);
            m_created = created;
        }
        #endregion

        public string Key
        {
            get { return m_key; }
        }

        public string Server
        {
            get { return m_server; }
        }

        public string Domain
        {
            get { return m_domain; }
        }

        public string Username
        {
            get { return m_username; }
        }

        public string Password
        {
            get { return m_password.ToUnsecureString(); }
        }

        public DateTime Created
        {
            get { return m_created; }
        }

        public NetworkCredential ToNetworkCredential()
        {
            return new NetworkCredential(Username, Password, Domain);
        }

        public override int GetHashCode()
        {
            // Hashes the CRC32 of the key's ASCII bytes, so credentials that are equal under
            // Equals, which compares keys only, always share a hash. Encoding.ASCII turns
            // non-ASCII characters into '?', so such keys may collide.
            var bytes = Encoding.ASCII.GetBytes(Key);

            return (int)Crc32.Compute(bytes);
        }

        public override bool Equals(object obj)
        {
            // Returns false for a null or non-credential argument.
            if ((obj is StoredCredential) == false) return false;

            var cred = (StoredCredential)obj;

            return cred.Key == Key;
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Only the password is released; call this after Password and ToNetworkCredential are
            // no longer needed.
            m_password.Dispose();
        }
        #endregion
    }
}
