/*
 * Stores or clears the credential for a named printer, choosing the path from
 * OperatingSystem.PlatformID. Win32S does nothing and reports Success. Win32NT and Unix work
 * through the current credential storage provider. Any other platform returns Cancelled without
 * touching storage.
 */
using BelleFen.SystemInformation;

namespace BelleFen.Authenticator.Authentication
{
    internal static class Printers
    {
        public static AuthenticationResult Authenticate(string name, string server, string domain, string username, string password, bool alternateCredentials)
        {
            switch (OperatingSystem.PlatformID)
            {
                case PlatformID.Win32S:         // Do nothing
                    return AuthenticationResult.Success;

                case PlatformID.Win32NT:
                case PlatformID.Unix:

                    var credentialProvider = CredentialStorageProviders.CredentialStorageProviderBase.Current;

                    // Add throws if the key already exists, so any old entry for this printer is
                    // removed first.
                    credentialProvider.Remove(name);

                    if (alternateCredentials)
                    {
                        // With domain "CORP" and user "jdoe" this yields "CORP\jdoe" with an empty
                        // domain, which Add then splits back into domain "CORP" and username
                        // "jdoe".
                        var combinedDomain = string.IsNullOrEmpty(domain) ? username : string.Format(@"{0}\{1}", domain, username);

                        credentialProvider.Add(name, server, combinedDomain, password, string.Empty);
                    }
                    else
                    {
                        credentialProvider.Add(name, server, username, password, domain);
                    }

                    return AuthenticationResult.Success;
                default:
                    return AuthenticationResult.Cancelled;
            }

        }

        public static AuthenticationResult Unauthenticate(string name)
        {
            switch (OperatingSystem.PlatformID)
            {
                case PlatformID.Win32S:         // Do nothing
                    return AuthenticationResult.Success;

                case PlatformID.Win32NT:
                case PlatformID.Unix:
                    var credentialProvider = CredentialStorageProviders.CredentialStorageProviderBase.Current;

                    // Remove returns false when nothing is stored; that result is ignored and
                    // Success is still returned.
                    credentialProvider.Remove(name);
                    return AuthenticationResult.Success;

                default:
                    return AuthenticationResult.Cancelled;
            }
        }
    }
}
