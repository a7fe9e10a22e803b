using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BelleFen.Util.Api.WinNT;
using BelleFen.Util.Dynamic;
using System;
using System.IO;

namespace BelleFen.Authenticator.CredentialStorageProviders
{
    /// <summary>
    /// Base class from which CredentialStorageProvider implementations extend from.
    /// </summary>
    public abstract class CredentialStorageProviderBase : IEnumerable<StoredCredential>
    {
        // A dynamic (non-compiled) credential lookup key that provides configurable wildcard credentials
        // Requires CredentialStorageProvider implementations to handle credentials using normal Get|Has|Add|Remove methods
        private const string c_wildcardKey = "*";

        #region Abstract Methods

        /// <summary>
        /// Performs asynchronous actions required to prepare the CredentialStoreProvider for use.
        /// </summary>
        protected internal abstract void Initialize();

        /// <summary>
        /// Retrieves the stored domain credential identified by the cryptographic key.
        /// </summary>
        /// <param name="key">The identifying credential key.</param>
        /// <returns>The corresponding StoredCredential</returns>
        protected abstract StoredCredential OnGetCredential(string key);

        /// <summary>
        /// Determines if the CredentialStorageProvider contains a credential corresponding to the specified key.
        /// </summary>
        /// <param name="key">The identifying credential key.</param>
        /// <returns>True if a credential exists.  False otherwise.</returns>
        protected abstract bool OnHasCredential(string key);

        /// <summary>
        /// Adds a domain credential to the CredentialStorageProvider
        /// </summary>
        /// <param name="key">The identifying credential key.</param>
        /// <param name="server">The server related to the credential</param>
        /// <param name="username">The username of the account authentication</param>
        /// <param name="password">The password of the account authentication</param>
        /// <param name="domain">The domain of the account authentication</param>
        /// <returns>The newly created StoredCredential</returns>
        protected abstract StoredCredential OnAdd(string key, string server, string username, string password, string domain = null);

        /// <summary>
        /// Removes the identified domain credential from the CredentialStorageProvider
        /// </summary>
        /// <param name="key">The identifying credential key.</param>
        /// <returns>True if the credential was successfully removed.  False otherwise</returns>
        protected abstract bool OnRemove(string key);

        /// <summary>
        /// Retrieves an enumerator for iterating stored domain credentials.
        /// </summary>
        /// <returns>IEnumerator of type StoredCredentials</returns>
        public abstract IEnumerator<StoredCredential> GetEnumerator();
        #endregion

        #region Wildcard Credentials

        /// <summary>
        /// Retrieves the stored wildcard credential.
        /// </summary>
        /// <returns>The corresponding StoredCredential</returns>
        public StoredCredential GetWildcardCredential()
        {
            // All wildcard members use the "*" key, so providers store it like any other
            // credential. A server or printer whose key is "*" would collide with it.
            return OnGetWildcardCredential(c_wildcardKey);
        }

        /// <summary>
        /// Retrieves a stored wildcard credential.
        /// </summary>
        /// <returns>The corresponding StoredCredential</returns>
        protected virtual StoredCredential OnGetWildcardCredential(string wildcardKey)
        {
            return OnGetCredential(wildcardKey);
        }

        /// <summary>
        /// Determines if the CredentialStorageProvider contains a wildcard credential.
        /// </summary>
        /// <returns>True if a credential exists.  False otherwise.</returns>
        public bool HasWildcardCredential()
        {
            return OnHasWildcardCredential(c_wildcardKey);
        }

        /// <summary>
        /// Determiens if the CredentialStorageProvider contains a wildcard credential.
        /// </summary>
        /// <returns>True if a credential exists.  False otherwise.</returns>
        protected virtual bool OnHasWildcardCredential(string wildcardKey)
        {
            return HasCredential(wildcardKey);
        }

        /// <summary>
        /// Sets/Replaces the wildcard domain credential in the CredentialStorageProvider
        /// </summary>
        /// <param name="username">The username of the account authentication</param>
        /// <param name="password">The password of the account authentication</param>
        /// <param name="domain">The domain of the account authentication</param>
        /// <returns>The newly created StoredCredential</returns>
        public StoredCredential SetWildcardCredential(string username, string password, string domain = null)
        {
            if (string.IsNullOrEmpty(username)) throw new ArgumentException("Username is required");
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required");

            // Allow DOMAIN\Username syntax to be used 
            if (username.Contains(@"\") && string.IsNullOrEmpty(domain))
            {
                // Splits at the first backslash only. For example, "CORP\jdoe" gives domain "CORP"
                // and user "jdoe", and "A\B\C" gives "A" and "B\C".
                domain = username.Substring(0, username.IndexOf(@"\"));
                username = username.Substring(username.IndexOf(@"\") + 1);
            }

            return OnSetWildcardCredential(c_wildcardKey, username, password, domain);
        }

        /// <summary>
        /// Sets/Replaces the wildcard domain credential in the CredentialStorageProvider
        /// </summary>
        /// <param name="username">The username of the account authentication</param>
        /// <param name="password">The password of the account authentication</param>
        /// <param name="domain">The domain of the account authentication</param>
        /// <returns>The newly created StoredCredential</returns>
        protected virtual StoredCredential OnSetWildcardCredential(string wildcardKey, string username, string password, string domain = null)
        {
            // Replacing requires a remove first because Add rejects an existing key.
            if (HasCredential(wildcardKey))
            {
                Remove(wildcardKey);
            }

            // The wildcard key "*" is also used as the server.
            return Add(wildcardKey, username, password, domain);
        }

        /// <summary>
        /// Removes the wildcard domain credential from the CredentialStorageProvider
        /// </summary>
        /// <returns>True if the credential was successfully removed.  False otherwise</returns>
        public bool RemoveWildcardCredential()
        {
            return OnRemoveWildcardCredential(c_wildcardKey);
        }

        /// <summary>
        /// Removes the wildcard domain credential from the CredentialStorageProvider
        /// </summary>
        /// <returns>True if the credential was successfully removed.  False otherwise</returns>
        protected virtual bool OnRemoveWildcardCredential(string wildcardKey)
        {
            return Remove(wildcardKey);
        }
        #endregion

        #region Credential Management
        public StoredCredential this[string key]
        {
            get
            {
                // Empty keys are rejected before the provider is asked.
                if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key is required");

                return OnGetCredential(key);
            }
        }

        public bool HasCredential(string key)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key is required");

            return OnHasCredential(key);
        }

        public StoredCredential Add(string key, string username, string password, string domain = null)
        {
            // Uses the key as the server name.
            return Add(key, key, username, password, domain);
        }

        public StoredCredential Add(string key, string server, string username, string password, string domain = null)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key is required");
            if (string.IsNullOrEmpty(server)) throw new ArgumentException("Server is required");
            if (string.IsNullOrEmpty(username)) throw new ArgumentException("Username is required");
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required");
            // Duplicate keys throw instead of overwriting. Callers remove first when they mean to
            // replace.
            if (HasCredential(key)) throw new ArgumentException(string.Format("Stored Credential already exists: {0}", key));

            // Allow DOMAIN\Username syntax to be used 
            if (username.Contains(@"\") && string.IsNullOrEmpty(domain))
            {
                // The split happens only when no domain was given, so an explicit domain wins and
                // the username keeps its backslash.
                domain = username.Substring(0, username.IndexOf(@"\"));
                username = username.Substring(username.IndexOf(@"\") + 1);
            }

            return OnAdd(key, server, username, password, domain);
        }

        public bool Remove(StoredCredential storedCredential)
        {
            // Throws NullReferenceException for a null credential.
            return Remove(storedCredential.Key);
        }

        public bool Remove(string key)
        {
            // Returns false without calling the provider when the key is absent. An empty key
            // throws inside HasCredential.
            return HasCredential(key) && OnRemove(key);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region Static Methods

        /// <summary>
        /// The list of available CredentialStorageProviders
        /// </summary>
        internal static IEnumerable<CredentialStorageProviderBase> AvailableProviders
        {
            get
            {
                string dynamicPath = AppDomain.CurrentDomain.BaseDirectory;

                // Provider classes are found at run time among the assemblies in the application
                // base directory, not in its subdirectories.
                return CecilClassLoader.LoadDynamicClasses<CredentialStorageProviderBase>(dynamicPath, SearchOption.TopDirectoryOnly, true);
            }
        }

        /// <summary>
        /// Gets the current CredentialStorageProvider based on the platform
        /// </summary>
        public static CredentialStorageProviderBase Current
        {
            get
            {
                // The first available provider is cached and initialized once. This lazy setup is
                // not guarded by a lock.
                if (m_current == null)
                {
                    // If several providers are available, the one loaded first wins. If none is
                    // available, the value stays null and the search runs again on every access.
                    m_current = AvailableProviders.FirstOrDefault(csp => csp.IsAvailable);

                    if (m_current != null) m_current.Initialize();
                }

                return m_current;
            }
        }

        private static CredentialStorageProviderBase m_current;

        /// <summary>
        /// Determines if the CredentialStorageProvider is available for use on the current platform.
        /// </summary>
        protected internal abstract bool IsAvailable { get; }
        #endregion
    }
}
