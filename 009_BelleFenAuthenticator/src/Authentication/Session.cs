using System;
using BelleFen.Authenticator.CredentialStorageProviders;

namespace BelleFen.Authenticator.Authentication
{
    /// <summary>
    /// Provides access to login session credentials
    /// </summary>
    /// <remarks>Available only on Win32NT and Unix platforms</remarks>
    public static class Session
    {
        /// <summary>
        /// Gets if a login session credential exists
        /// </summary>
        public static bool IsLoggedIn
        {
            // Throws ArgumentNullException when no storage provider is available on this platform.
            get {return HasSessionCredential();}
        }

        /// <summary>
        /// Determines if a login session credential exists
        /// </summary>
        /// <returns>True if a login session exists</returns>
        public static bool HasSessionCredential()
        {
            // Current is null when no provider reports itself available. All of the methods below
            // fail the same way in that case.
            if (CredentialStorageProviderBase.Current == null) throw new ArgumentNullException("Credential Provider Required");

            return CredentialStorageProviderBase.Current.HasWildcardCredential();
        }

        /// <summary>
        /// Retrieves a login session credential.
        /// </summary>
        /// <param name="domainName">Receives the stored login domain</param>
        /// <param name="username">Receives the stored login username</param>
        /// <param name="password">Receives the stored login password</param>
        /// <param name="loginTime">Receives the login timestamp</param>
        public static void GetSessionCredential(out string domainName, out string username, out string password, out DateTime loginTime)
        {
            if (CredentialStorageProviderBase.Current == null) throw new ArgumentNullException("Credential Provider Required");

            // Whether a missing credential returns null depends on the provider. If it does, the
            // property reads below throw NullReferenceException.
            var credential = CredentialStorageProviderBase.Current.GetWildcardCredential();

            domainName = credential.Domain;
            username = credential.Username;
            password = credential.Password;
            // Created is the time the credential was stored, so a session that is set again gets a
            // new login time.
            loginTime = credential.Created;
        }

        /// <summary>
        /// Sets a login session credential
        /// </summary>
        /// <param name="domainName">Specifies the domain of the login account</param>
        /// <param name="username">Specifies the username of the login account</param>
        /// <param name="password">Specifies the password of the login account</param>
        public static void SetSessionCredential(string domainName, string username, string password)
        {
            if (CredentialStorageProviderBase.Current == null) throw new ArgumentNullException("Credential Provider Required");

            // The argument order differs from this method's parameters: the domain is passed last.
            CredentialStorageProviderBase.Current.SetWildcardCredential(username, password, domainName);
        }

        /// <summary>
        /// Removes the login session credential
        /// </summary>
        public static void ClearSessionCredential()
        {
            if (CredentialStorageProviderBase.Current == null) throw new ArgumentNullException("Credential Provider Required");

            // Does nothing if no session credential is stored.
            CredentialStorageProviderBase.Current.RemoveWildcardCredential();
        }
    }
}
