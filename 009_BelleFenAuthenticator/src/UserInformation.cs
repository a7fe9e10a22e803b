/*
 * Looks up one user's directory account details through a single "ActiveDirectory_UserInfo"
 * request and exposes them as read-only properties. Instances come only from GetUserInformation,
 * which returns null when the service reports failure. Any field the reply leaves out gets a
 * default. Text fields become empty strings, admin, expired and locked become false, enabled and
 * CanChangePassword become true, and AccountExpires stays null.
 */
using System;
using BelleFen.Application;
using BelleFen.Application.Zander;

namespace BelleFen.Authenticator
{
    public class UserInformation
    {
        /// <summary>
        /// Performs a lookup of user information from the remote Application service
        /// </summary>
        /// <param name="connection">The connection to use for the lookup</param>
        /// <param name="domainName">The domain name of the user</param>
        /// <param name="username">The username of the user</param>
        public static UserInformation GetUserInformation(Connection connection, string domainName, string username)
        {
            // Both the request packet and the response are disposed before the method returns, on
            // success or failure.
            using (var packet = new Packet("ActiveDirectory_UserInfo"))
            {
                packet.Parameters.Add("Domain", domainName);
                packet.Parameters.Add("Username", username);

                using (var response = connection.Send(packet))
                {
                    if (response.Success)
                    {
                        var info = new UserInformation();

                        // Domain and Username echo the caller's arguments rather than any value
                        // from the reply.
                        info.Domain = domainName;
                        info.Username = username;

                        info.FullName = (response.Parameters.ContainsKey("FullName")) ? (string)response.Parameters["FullName"] : string.Empty;
                        info.EmailAddress = (response.Parameters.ContainsKey("EmailAddress")) ? (string)response.Parameters["EmailAddress"] : string.Empty;

                        // A present value is cast directly, so a wrong type throws
                        // InvalidCastException and a null value unboxed to bool throws
                        // NullReferenceException.
                        info.IsDomainAdmin = (response.Parameters.ContainsKey("IsDomainAdmin")) ? (bool)response.Parameters["IsDomainAdmin"] : false;
                        // The reply's flag is inverted: NoChangePassword true gives false here,
                        // and a missing key means the password can be changed.
                        info.CanChangePassword = (response.Parameters.ContainsKey("NoChangePassword")) ? !(bool)response.Parameters["NoChangePassword"] : true;
                        // Left null when the reply has no expiry, which is why the property is
                        // nullable.
                        if (response.Parameters.ContainsKey("AccountExpires")) info.AccountExpires = (DateTime)response.Parameters["AccountExpires"];
                        info.IsAccountExpired = (response.Parameters.ContainsKey("IsAccountExpired")) ? (bool)response.Parameters["IsAccountExpired"] : false;
                        info.IsAccountLocked = (response.Parameters.ContainsKey("IsAccountLocked")) ? (bool)response.Parameters["IsAccountLocked"] : false;

                        // IsEnabled defaults to true when absent, unlike the other account-state
                        // flags.
                        info.IsEnabled = (response.Parameters.ContainsKey("IsEnabled")) ? (bool)response.Parameters["IsEnabled"] : true;
                        info.ScriptPath = (response.Parameters.ContainsKey("ScriptPath")) ? (string)response.Parameters["ScriptPath"] : string.Empty;

                        info.LogonScript = (response.Parameters.ContainsKey("LogonScript")) ? (string)response.Parameters["LogonScript"] : string.Empty;
                        info.LogonScriptFilename = (response.Parameters.ContainsKey("LogonScriptFilename")) ? (string)response.Parameters["LogonScriptFilename"] : string.Empty;

                        info.CommonScript = (response.Parameters.ContainsKey("CommonScript")) ? (string)response.Parameters["CommonScript"] : string.Empty;
                        info.CommonScriptFilename = (response.Parameters.ContainsKey("CommonScriptFilename")) ? (string)response.Parameters["CommonScriptFilename"] : string.Empty;

                        return info;
                    }
                    else
                    {
                        // Callers must check for null; no exception reports the failed lookup.
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Private so that every instance is filled by GetUserInformation.
        /// </summary>
        private UserInformation()
        {
            
        }

        public string Domain { get; private set; }
        public string Username { get; private set; }

        public string FullName {get; private set;}
        public string EmailAddress { get; private set; }

        public bool IsDomainAdmin { get; private set; }
        public bool CanChangePassword { get; private set; }
        public DateTime? AccountExpires { get; private set; }
        public bool IsAccountExpired { get; private set; }
        public bool IsAccountLocked { get; private set; }

        public bool IsEnabled { get; private set; }

        public string ScriptPath { get; private set; }

        public string LogonScript { get; private set; }
        public string LogonScriptFilename { get; private set; }

        public string CommonScript { get; private set; }
        public string CommonScriptFilename { get; private set; }
    }
}
