/*
 * Wraps a list of IP addresses as a multicast address collection that becomes read-only once
 * built, alongside a shared read-only Empty instance.
 */
using System.Collections.Generic;
using System.Net;

namespace BelleFen.SystemInformation.Networking.MacOSX
{
    internal class MulticastIPAddressInformationImplCollection : MulticastIPAddressInformationCollection
    {
        /// <summary>
        /// Gets an empty <see cref="MulticastIPAddressInformationImplCollection"/> instance.
        /// </summary>
        public static readonly MulticastIPAddressInformationImplCollection Empty = new MulticastIPAddressInformationImplCollection(true);

        /// <summary>
        /// Kept mutable so LinuxFromList can fill an instance while it reports writable, then lock
        /// it before returning it.
        /// </summary>
        private bool is_readonly;

        private MulticastIPAddressInformationImplCollection(bool isReadOnly)
        {
            is_readonly = isReadOnly;
        }

        public override bool IsReadOnly => is_readonly;

        public static MulticastIPAddressInformationImplCollection LinuxFromList(List<IPAddress> addresses)
        {
            var result = new MulticastIPAddressInformationImplCollection(false);
            foreach (var address in addresses)
            {
                result.Add(new MulticastIPAddressInformationImpl(address, true, false));
            }
            // Set only after every Add; an empty list yields an empty read-only collection, and a
            // null list throws at the foreach.
            result.is_readonly = true;
            return result;
        }
    }
}
