/*
 * Builds a tree of Active Directory domains, their servers and their domain controllers from a
 * remote service reached through a Connection. The collection constructor sends one
 * "ActiveDirectory_Domains" request and creates a Domain for each returned row. Each Domain
 * constructor then sends its own "ActiveDirectory_Servers" request, so building the collection
 * costs one round trip plus one per domain. A failed response leaves the affected list empty
 * rather than throwing. Server data is fixed once loaded, but IPAddresses, IsOnline and StatusText
 * query DNS or ping live on every read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BelleFen.Application;
using BelleFen.Application.Zander;
using BelleFen.Util.Types;
using System.Net;
using System.Net.NetworkInformation;

namespace BelleFen.Authenticator
{
    public class DomainCollection : IEnumerable<DomainCollection.Domain>
    {
        private List<Domain> m_domains = new List<Domain>();

        public class Domain
        {
            internal Domain(Connection connection, DynamicTableRow row)
            {
                // Name is set before the controller and server lists are built because the request
                // parameter and the FQDN completion for dotless hostnames both read it.
                Name = row["Domain Name"].CastValue<string>();
                NetBiosName = row["NetBIOS Name"].CastValue<string>();
                IsDefault = row["IsDefault"].CastValue<bool>();
                IsTrust = row["IsTrust"].CastValue<bool>();

                // Each entry of the row's controller cell is cast to string, so a non-string entry
                // throws InvalidCastException.
                foreach (var dc in row["Domain Controllers"])
                {
                    m_domainControllers.Add(new DomainController(this, (string)dc));
                }

                // Get all servers on this domain
                using (var packet = new Packet("ActiveDirectory_Servers"))
                {
                    packet.Parameters["Domain"] = Name;

                    using (var response = connection.Send(packet))
                    {
                        // An unsuccessful reply leaves Servers empty; the domain is still created.
                        if (response.Success)
                        {
                            // Load Domain List
                            var serversList = (DynamicTable)response.Parameters["Servers"];

                            foreach (DynamicTableRow serverRow in serversList.Rows)
                            {
                                // Each row goes to the row-based Server constructor with this
                                // domain as parent.
                                m_servers.Add(new Server(this, serverRow));
                            }
                        }
                    }
                }
            }

            public string Name { get; private set; }
            public string NetBiosName { get; private set; }

            public bool IsDefault { get; private set; }
            public bool IsTrust { get; private set; }

            public IEnumerable<Server> Servers
            {
                get { return m_servers; }
            }

            private readonly List<Server> m_servers = new List<Server>();

            public IEnumerable<DomainController> DomainControllers
            {
                get { return m_domainControllers; }
            }

            private readonly List<DomainController> m_domainControllers = new List<DomainController>();

            public override string ToString()
            {
                return Name;
            }

            public class Server
            {
                internal Server(Domain parentDomain, DynamicTableRow row)
                {
                    ParentDomain = parentDomain;
                    HostnameFQDN = row["Hostname"].CastValue<string>();

                    // Only the first dot splits. "fs01.corp.local" gives Hostname "fs01", while a
                    // bare "fs01" in domain "corp.local" gets HostnameFQDN "fs01.corp.local".
                    if (HostnameFQDN.Contains('.'))
                    {
                        Hostname = HostnameFQDN.Substring(0, HostnameFQDN.IndexOf('.'));
                    }
                    else
                    {
                        Hostname = HostnameFQDN;
                        HostnameFQDN = string.Format(@"{0}.{1}", Hostname, parentDomain.Name);
                    }

                    OperatingSystem = row["Operating System"].CastValue<string>();

                    // A default (unset) cell yields false instead of reading the value.
                    IsDomainController = (!row.IsCellDefault("IsDomainController")) ? row["IsDomainController"].CastValue<bool>() : false;
                }

                /// <summary>
                /// Used for domain controllers taken from the domain row; OperatingSystem stays
                /// null and IsDomainController is false on this path.
                /// </summary>
                internal Server(Domain parentDomain, string hostnameFQDN)
                {
                    ParentDomain = parentDomain;
                    HostnameFQDN = hostnameFQDN;

                    if (HostnameFQDN.Contains('.'))
                    {
                        Hostname = HostnameFQDN.Substring(0, HostnameFQDN.IndexOf('.'));
                    }
                    else
                    {
                        Hostname = HostnameFQDN;
                        HostnameFQDN = string.Format(@"{0}.{1}", Hostname, parentDomain.Name);
                    }

                    IsDomainController = false;
                }

                public Domain ParentDomain { get; private set; }

                public string Hostname { get; private set; }
                public string HostnameFQDN { get; private set; }

                public string OperatingSystem { get; private set; }

                public IEnumerable<IPAddress> IPAddresses
                {
                    get
                    {
                        try
                        {
                            // Resolves the FQDN on every read without caching. The unspecified
                            // address IPAddress.Any is filtered out, and a SocketException from a
                            // failed lookup yields an empty sequence.
                            var ipAddrList = Dns.GetHostEntry(HostnameFQDN).AddressList;

                            return ipAddrList.Where(ip => !object.Equals(ip, IPAddress.Any));
                        }
                        catch (System.Net.Sockets.SocketException)
                        {
                            return new IPAddress[] { };
                        }
                    }
                }

                public bool IsDomainController { get; private set; }

                public bool IsOnline
                {
                    get
                    {
                        try
                        {
                            using (var ping = new Ping())
                            {
                                // Waits at most 150 ms for a reply; any status other than Success
                                // counts as offline.
                                return ping.Send(HostnameFQDN, 150).Status == IPStatus.Success;
                            }
                        }
                        catch (PingException)
                        {
                            return false;
                        }
                        catch
                        {
                            // return true even if ping returns exceptions.  As these may be due to firewall issues on
                            // Windows XP or Server 2003
                            return true;
                        }
                    }
                }

                public string StatusText
                {
                    // Each read pings again, so reading IsOnline and StatusText back to back may
                    // disagree.
                    get {return (IsOnline) ? "Online" : "Offline";}
                }
            }

            public class DomainController : Server
            {
                /// <summary>
                /// Adds nothing to Server and always takes the hostname-only constructor path.
                /// </summary>
                internal DomainController(Domain parentDomain, string hostnameFQDN) : base(parentDomain, hostnameFQDN) { }
            }
        }

        #region constructors
        /// <summary>
        /// The lock on m_domains is held for the whole load, including every per-domain servers
        /// request.
        /// </summary>
        public DomainCollection(Connection connection)
        {
            lock (m_domains)
            // Get all domains
            using (var packet = connection.Send("ActiveDirectory_Domains"))
            {
                if (packet.Success)
                {
                    // Load Domain List
                    var domainsList = (DynamicTable)packet.Parameters["Domains"];

                    foreach (DynamicTableRow domainRow in domainsList.Rows)
                    {
                         m_domains.Add(new Domain(connection, domainRow));
                    }
                }
            }
        }
        #endregion

        #region Enumerators
        public Domain this[string domainName]
        {
            // Matches with ordinal, case-sensitive string.Equals and returns null when no domain
            // has that name.
            get { lock (m_domains) return m_domains.FirstOrDefault(d => string.Equals(d.Name, domainName)); }
        }
        #endregion


        #region IEnumerable<Domain> Members

        public IEnumerator<Domain> GetEnumerator()
        {
            // Domains come back in the order the service listed them.
            lock (m_domains)
                return m_domains.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
