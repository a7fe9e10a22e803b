/*
 * Connects to or disconnects from a server by hostname. On Win32S it maps \\hostname through the
 * Mpr network connection functions and returns their result code cast to AuthenticationResult. On
 * Win32NT and Unix it replaces a stored credential keyed by hostname instead. Other platforms get
 * Cancelled.
 */
using BelleFen.SystemInformation;
using BelleFen.Util.Api.WinNT;

namespace BelleFen.Authenticator.Authentication
{
    internal static class Servers
    {
        public static AuthenticationResult Authenticate(string hostname, string domain, string username, string password)
        {
            switch (OperatingSystem.PlatformID)
            {
                case PlatformID.Win32S:
                    var netResource = new Mpr.NETRESOURCE();
                    netResource.Scope = Mpr.RESOURCESCOPE.RESOURCE_GLOBALNET;
                    netResource.Usage = Mpr.RESOURCEUSAGE.RESOURCEUSAGE_CONNECTABLE;
                    netResource.DisplayType = Mpr.RESOURCEDISPLAYTYPE.RESOURCEDISPLAYTYPE_GENERIC;
                    netResource.Type = Mpr.RESOURCETYPE.RESOURCETYPE_DISK;
                    // For hostname "fs01" the remote name is \\fs01; with domain "CORP" the user
                    // passed is "CORP\jdoe", while an empty domain passes the username unchanged.
                    var remoteName = string.Format(@"\\{0}", hostname);
                    netResource.RemoteName = remoteName;

                    var userName = username;

                    if (!string.IsNullOrEmpty(domain))
                    {
                        userName = string.Format(@"{0}\{1}", domain, username);
                    }

                    return (AuthenticationResult)Mpr.WNetAddConnection2(netResource, password, userName, 4);
                case PlatformID.Win32NT:
                case PlatformID.Unix:

                    var credentialProvider = CredentialStorageProviders.CredentialStorageProviderBase.Current;

                    // Removing first keeps the following Add from throwing on an existing key; the
                    // four-argument Add also uses the hostname as the server.
                    credentialProvider.Remove(hostname);
                    credentialProvider.Add(hostname, username, password, domain);

                    return AuthenticationResult.Success;
                default:
                    return AuthenticationResult.Cancelled;
            }
        }

        public static AuthenticationResult Unauthenticate(string hostname)
        {
            switch (OperatingSystem.PlatformID)
            {
                case PlatformID.Win32S:
                    var remoteName = string.Format(@"\\{0}", hostname);
                    // The remote name must be built the same way as in Authenticate to match the
                    // connection made there.
                    return (AuthenticationResult)Mpr.WNetCancelConnection2(remoteName, 0, 1);
                case PlatformID.Win32NT:
                case PlatformID.Unix:

                    var credentialProvider = CredentialStorageProviders.CredentialStorageProviderBase.Current;

                    credentialProvider.Remove(hostname);
                    return AuthenticationResult.Success;
                default:
                    return AuthenticationResult.Cancelled;
            }
        }
    }
}
