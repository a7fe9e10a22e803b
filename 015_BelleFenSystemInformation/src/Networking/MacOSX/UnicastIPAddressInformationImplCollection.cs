/*
 * Wraps a list of IP addresses as a unicast address collection that turns read-only once filled,
 * alongside a shared read-only Empty instance.
 */
using System.Collections.Generic;
using System.Net;

namespace BelleFen.SystemInformation.Networking.MacOSX
{
    internal class UnicastIPAddressInformationImplCollection : UnicastIPAddressInformationCollection
    {
        /// <summary>
        /// Gets an empty <see cref="UnicastIPAddressInformationImplCollection"/> instance.
        /// </summary>
        public static readonly UnicastIPAddressInformationImplCollection Empty = new UnicastIPAddressInformationImplCollection(true);

        private bool is_readonly;

        private UnicastIPAddressInformationImplCollection(bool isReadOnly)
        {
            is_readonly = isReadOnly;
        }

        public override bool IsReadOnly => is_readonly ;

        /// <summary>
        /// Returns the base collection type; each address becomes one
        /// LinuxUnicastIPAddressInformation, in list order.
        /// </summary>
        public static UnicastIPAddressInformationCollection LinuxFromList(List<IPAddress> addresses)
        {
            var result = new UnicastIPAddressInformationImplCollection(false);
            foreach (var address in addresses)
            {
                result.Add(new LinuxUnicastIPAddressInformation(address));
            }
            // Flipped after the loop so each Add runs while the instance still reports writable;
            // callers only ever see it read-only.
            result.is_readonly = true;
            return result;
        }
    }
}
