/*
 * Simulates the mobilizer service without a network. Every call except GetVersion and Debug blocks
 * the caller for two seconds. Authentication passes only for one hard-coded address/password pair.
 * Tunnel requests come from an in-memory dictionary keyed by Guid.
 */
namespace Tunnelizer.Mocks
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Security;
    using System.Threading;
    using Tunnelizer.Core;

    public class MockMobilizerService : IMobilizerService
    {
        private readonly Dictionary<Guid, TunnelRequest> requests = new Dictionary<Guid, TunnelRequest>();

        public MockMobilizerService()
        {
        }

        public string Authenticate(string emailAddress, string password)
        {
            Thread.Sleep(2000);
            // Any other pair, including null, falls through to the SecurityException. A success
            // returns a fresh random Guid string each time.
            if (emailAddress == "asdf" && password == "asdf")
            {
                return Guid.NewGuid().ToString();
            }

            throw new SecurityException("Incorrect email address or password");
        }

        public IEnumerable<TunnelRequest> GetTunnelRequests(string emailAddress, string password, int[] activeTunnelRequestIds)
        {
            Thread.Sleep(2000);
            // ToArray copies the values, so the caller gets a snapshot that later dictionary
            // changes won't alter.
            return this.requests.Values.ToArray();
        }

        public void FulfillTunnelRequest(string emailAddress, string password, ReverseTunnel tunnel)
        {
        }

        public string GetVersion()
        {
            return this.GetType().Assembly.GetName().Version.ToString();
        }

        public static void Debug(string format, params object[] args)
        {
            string formattedText = string.Format(format, args);
        }
    }
}
