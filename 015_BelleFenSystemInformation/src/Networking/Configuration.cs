/*
 * Describes the machine's network setup: host name, whether any network is available, and a
 * snapshot of every network interface with its addresses and server lists. Reading Interfaces
 * builds a new InterfaceCollection. That collection first asks the standard NetworkInterface API
 * and, when this throws on MacOSX or Unix, falls back to the MacOSX.NetworkInterface types.
 * Interface and InterfaceAddress each have one constructor per source type with the same logic,
 * and each copies values once into read-only fields. IPv6 details are requested only on WinNT; on
 * other platforms interfaces report no IPv6 support and list no IPv6 addresses.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Runtime.Serialization;

using System.Net;
using System.Net.NetworkInformation;

namespace BelleFen.SystemInformation.Networking
{
    public static class Configuration
    {
        /// <summary>
        /// Each property asks the system again on every read; nothing is cached.
        /// </summary>
        public static string HostName { get { return Environment.MachineName; } }
        public static bool IsNetworkAvailable { get { return NetworkInterface.GetIsNetworkAvailable(); } }
        public static InterfaceCollection Interfaces { get { return new InterfaceCollection(); } }
    }

    public class InterfaceCollection : IEnumerable<Interface>
    {
        /// <summary>
        /// Filled only by the constructor; enumeration does not change it.
        /// </summary>
        private readonly List<Interface> m_interfaces = new List<Interface>();

        /// <summary>
        /// If the standard API throws, interfaces already added stay in the list. On MacOSX and Unix the
        /// fallback entries are appended after them; elsewhere the exception is rethrown.
        /// </summary>
        internal InterfaceCollection()
        {
            NetworkInterface[] interfaces;

            //throws an exception under mono, kinda funky.
            try
            {
                interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface networkInterface in interfaces)
                {
                    m_interfaces.Add(new Interface(networkInterface));
                }
            }
            catch
            {
                switch (OperatingSystem.PlatformID)
                {
                    case PlatformID.MacOSX:
                    case PlatformID.Unix:
                        // Exceptions thrown by the fallback are not caught and leave the
                        // constructor.
                        var mac = MacOSX.NetworkInterface.GetAllNetworkInterfaces();

                        foreach (MacOSX.NetworkInterface networkInterface in mac)
                        {
                            m_interfaces.Add(new Interface(networkInterface));
                        }

                        break;
                    default:
                        throw;
                }
            }
        }

        public IEnumerator<Interface> GetEnumerator()
        {
            // The lock covers only fetching the enumerator, not the caller's loop over it.
            lock (m_interfaces)
            {
                return m_interfaces.GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Read-only snapshot of one adapter taken in the constructor; the DataMember fields, not the
    /// properties, give its serialized shape.
    /// </summary>
    [DataContract]
    public class Interface
    {
        [DataMember]
        private readonly string m_id;

        [DataMember]
        private readonly string m_name;

        [DataMember]
        private readonly string m_description;

        [DataMember]
        private readonly bool m_isAvailable;

        [DataMember]
        private readonly string m_physicalAddress;

        [DataMember]
        private readonly InterfaceType m_interfaceType;

        [DataMember]
        private readonly Int64 m_speed;

        [DataMember]
        private readonly bool m_supportsMulticast;

        [DataMember]
        private readonly bool m_supportsDynamicDNS;

        [DataMember]
        private readonly bool m_supportsIPv6;

        [DataMember]
        private readonly InterfaceStatus m_status;

        [DataMember]
        private readonly string m_dnsSuffix;

        /// <summary>
        /// Holds InterfaceIPv4Address and InterfaceIPv6Address entries built in the constructor;
        /// addresses of other families are never included.
        /// </summary>
        [DataMember]
        private readonly IEnumerable<InterfaceAddress> m_addresses;

        [DataMember]
        private readonly IEnumerable<IPAddress> m_dnsServers;

        [DataMember]
        private readonly IEnumerable<IPAddress> m_winsServers;

        /// <summary>
        /// Holds a deferred LINQ query, so gateway addresses are projected anew each time the
        /// sequence is enumerated rather than at construction.
        /// </summary>
        [DataMember]
        private readonly IEnumerable<IPAddress> m_gateways;

        [DataMember]
        private readonly IEnumerable<IPAddress> m_dhcpServers;

        internal Interface(NetworkInterface networkInterface)
        {

            m_id = networkInterface.Id;
            m_name = networkInterface.Name;
            m_description = networkInterface.Description;
            // Only OperationalStatus.Up counts as available; Down, Dormant and every other state
            // give false.
            m_isAvailable = networkInterface.OperationalStatus == OperationalStatus.Up;
            m_physicalAddress = networkInterface.GetPhysicalAddress().ToString();
            // Both casts keep the framework enum's numeric value, so InterfaceType and
            // InterfaceStatus must use the same numbering as NetworkInterfaceType and
            // OperationalStatus.
            m_interfaceType = (InterfaceType)networkInterface.NetworkInterfaceType;
            m_speed = networkInterface.Speed;
            m_supportsMulticast = networkInterface.SupportsMulticast;
            m_status = (InterfaceStatus)networkInterface.OperationalStatus;

            var properties = networkInterface.GetIPProperties();

            IPv4InterfaceProperties v4Properties = null;

            // A failure here is swallowed and leaves v4Properties null. The loop below then drops
            // every IPv4 address of this interface, instead of the whole collection failing.
            try
            {
                v4Properties = properties.GetIPv4Properties();
            }
            catch
            {
            }

            IPv6InterfaceProperties v6Properties = null;

            try
            {
                // IPv6 properties are requested only on WinNT; elsewhere v6Properties stays null,
                // so SupportsIPv6 is false and IPv6 addresses are skipped.
                v6Properties = OperatingSystem.PlatformID != PlatformID.WinNT ? null : properties.GetIPv6Properties();
            }
            catch
            {
            }

            m_supportsDynamicDNS = properties.IsDynamicDnsEnabled;
            m_supportsIPv6 = v6Properties != null;
            m_dnsSuffix = properties.DnsSuffix;

            var addresses = properties.UnicastAddresses;

            var interfaceAddresses = new List<InterfaceAddress>();

            // Addresses of families other than IPv4 and IPv6 match no case and are left out.
            foreach (var unicastAddress in addresses)
            {
                switch (unicastAddress.Address.AddressFamily)
                {
                    case System.Net.Sockets.AddressFamily.InterNetwork:
                        // this is passed while still being built: m_addresses and the server and
                        // gateway fields are still null at this point.
                        if (v4Properties != null)
                            interfaceAddresses.Add(new InterfaceIPv4Address(this, unicastAddress, v4Properties));

                        break;
                    case System.Net.Sockets.AddressFamily.InterNetworkV6:
                        if (v6Properties != null)
                            interfaceAddresses.Add(new InterfaceIPv6Address(this, unicastAddress, v6Properties));

                        break;
                }
            }

            m_addresses = interfaceAddresses;

            // Each field holds the object the property returned; no copy is made here.
            m_dnsServers = properties.DnsAddresses;
            m_winsServers = properties.WinsServersAddresses;
            m_gateways = properties.GatewayAddresses.Select(gw => gw.Address);
            m_dhcpServers = properties.DhcpServerAddresses;
        }

        /// <summary>
        /// Fallback twin of the constructor above, fed from the MacOSX types. Here
        /// GetIPv4Properties and GetIPv6Properties are not guarded, so an exception leaves this
        /// constructor and, through the collection's catch block, reaches the caller.
        /// </summary>
        internal Interface(MacOSX.NetworkInterface networkInterface)
        {

            m_id = networkInterface.Id;
            m_name = networkInterface.Name;
            m_description = networkInterface.Description;
            m_isAvailable = networkInterface.OperationalStatus == OperationalStatus.Up;
            m_physicalAddress = networkInterface.GetPhysicalAddress().ToString();
            m_interfaceType = (InterfaceType)networkInterface.NetworkInterfaceType;
            m_speed = networkInterface.Speed;
            m_supportsMulticast = networkInterface.SupportsMulticast;
            m_status = (InterfaceStatus)networkInterface.OperationalStatus;

            var properties = networkInterface.GetIPProperties();
            var v4Properties = properties.GetIPv4Properties();
            // Reached from the MacOSX/Unix fallback, the platform is not WinNT, so this yields
            // null and interfaces built here report no IPv6 support.
            var v6Properties = OperatingSystem.PlatformID != PlatformID.WinNT ? null : properties.GetIPv6Properties();

            m_supportsDynamicDNS = properties.IsDynamicDnsEnabled;
            m_supportsIPv6 = v6Properties != null;
            m_dnsSuffix = properties.DnsSuffix;

            var addresses = properties.UnicastAddresses;
            var interfaceAddresses = new List<InterfaceAddress>();

            foreach (var unicastAddress in addresses)
            {
                switch (unicastAddress.Address.AddressFamily)
                {
                    case System.Net.Sockets.AddressFamily.InterNetwork:
                        if (v4Properties != null)
                            interfaceAddresses.Add(new InterfaceIPv4Address(this, unicastAddress, v4Properties));

                        break;
                    case System.Net.Sockets.AddressFamily.InterNetworkV6:
                        if (v6Properties != null)
                            interfaceAddresses.Add(new InterfaceIPv6Address(this, unicastAddress, v6Properties));

                        break;
                }
            }

            m_addresses = interfaceAddresses;

            m_dnsServers = properties.DnsAddresses;
            m_winsServers = properties.WinsServersAddresses;
            m_gateways = properties.GatewayAddresses.Select(gw => gw.Address);
            m_dhcpServers = properties.DhcpServerAddresses;
        }

        public string Id { get { return m_id; } }
        public string Name { get { return m_name; } }
        public string Description { get { return m_description; } }
        public bool IsAvailable { get { return m_isAvailable; } }
        public string PhysicalAddress { get { return m_physicalAddress; } }
        public InterfaceType Type { get { return m_interfaceType; } }
        public Int64 Speed { get { return m_speed; } }
        public bool SupportsMulticast { get { return m_supportsMulticast; } }
        public bool SupportsDynamicDNS { get { return m_supportsDynamicDNS; } }
        public bool SupportsIPv6 { get { return m_supportsIPv6; } }
        public InterfaceStatus Status { get { return m_status; } }
        public string DnsSuffix { get { return m_dnsSuffix; } }
        public IEnumerable<InterfaceAddress> Addresses { get { return m_addresses; } }
        public IEnumerable<IPAddress> DnsServers { get { return m_dnsServers; } }
        public IEnumerable<IPAddress> WinsServers { get { return m_winsServers; } }
        public IEnumerable<IPAddress> Gateways { get { return m_gateways; } }
        public IEnumerable<IPAddress> DhcpServers { get { return m_dhcpServers; } }
    }

    /// <summary>
    /// Base for per-address details; both constructors fill the same five fields and differ only in
    /// the source type they read.
    /// </summary>
    [DataContract]
    public abstract class InterfaceAddress
    {
        [DataMember]
        protected readonly IPAddress m_ipAddress;

        [DataMember]
        protected readonly bool m_isPreferred;

        [DataMember]
        protected readonly bool m_isInConflict;

        [DataMember]
        protected readonly bool m_isClusterAddress;

        [DataMember]
        protected readonly TimeSpan m_validLifetime;

        internal InterfaceAddress(Interface networkInterface, UnicastIPAddressInformation unicastAddress)
        {
            m_ipAddress = unicastAddress.Address;

            // Duplicate-address state, transience and lifetime are read only on WinNT; other
            // platforms get fixed values: preferred, not in conflict, not a cluster address, zero
            // lifetime.
            switch (OperatingSystem.PlatformID)
            {
                case PlatformID.WinNT:
                    // Preferred and Duplicate are separate states, so the two flags are never both
                    // true; any other state leaves both false.
                    m_isPreferred = unicastAddress.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred;
                    m_isInConflict = unicastAddress.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Duplicate;
                    // The framework's IsTransient value is what this class reports as a cluster
                    // address.
                    m_isClusterAddress = unicastAddress.IsTransient;
                    // AddressValidLifetime counts seconds, e.g. 86400 becomes a one-day TimeSpan.
                    m_validLifetime = TimeSpan.FromSeconds(unicastAddress.AddressValidLifetime);
                    break;
                default:
                    m_isPreferred = true;
                    m_isInConflict = false;
                    m_isClusterAddress = false;
                    m_validLifetime = TimeSpan.Zero;
                    break;
            }
        }

        /// <summary>
        /// Same mapping as the constructor above, read from the MacOSX address type.
        /// </summary>
        internal InterfaceAddress(Interface networkInterface, MacOSX.UnicastIPAddressInformation unicastAddress)
        {
            m_ipAddress = unicastAddress.Address;

            switch (OperatingSystem.PlatformID)
            {
                case PlatformID.WinNT:
                    m_isPreferred = unicastAddress.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred;
                    m_isInConflict = unicastAddress.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Duplicate;
                    m_isClusterAddress = unicastAddress.IsTransient;
                    m_validLifetime = TimeSpan.FromSeconds(unicastAddress.AddressValidLifetime);
                    break;
                default:
                    m_isPreferred = true;
                    m_isInConflict = false;
                    m_isClusterAddress = false;
                    m_validLifetime = TimeSpan.Zero;
                    break;
            }
        }

        public IPAddress IPAddress { get { return m_ipAddress; } }
        public bool IsPreferred { get { return m_isPreferred; } }
        public bool IsInConflict { get { return m_isInConflict; } }
        public bool IsClusterAddress { get { return m_isClusterAddress; } }
        public TimeSpan ValidLifetime { get { return m_validLifetime; } }
    }
}
