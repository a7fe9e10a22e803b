using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace BelleFen.SystemInformation.Networking.MacOSX
{
	/// <summary>
	/// The interface list used when the framework's own properties throw: it reads the framework's
	/// interfaces and answers the members it does not support with their empty values.
	/// </summary>
	public class NetworkInterface
	{
		private readonly System.Net.NetworkInformation.NetworkInterface m_interface;

		private NetworkInterface(System.Net.NetworkInformation.NetworkInterface networkInterface)
		{
			m_interface = networkInterface;
		}

		public static NetworkInterface[] GetAllNetworkInterfaces()
		{
			return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Select(ni => new NetworkInterface(ni)).ToArray();
		}

		public string Id { get { return m_interface.Id; } }
		public string Name { get { return m_interface.Name; } }
		public string Description { get { return m_interface.Description; } }
		public OperationalStatus OperationalStatus { get { return Read(() => m_interface.OperationalStatus, OperationalStatus.Unknown); } }
		public NetworkInterfaceType NetworkInterfaceType { get { return Read(() => m_interface.NetworkInterfaceType, NetworkInterfaceType.Unknown); } }
		public long Speed { get { return Read(() => m_interface.Speed, 0L); } }
		public bool SupportsMulticast { get { return Read(() => m_interface.SupportsMulticast, false); } }

		public PhysicalAddress GetPhysicalAddress()
		{
			return Read(() => m_interface.GetPhysicalAddress(), PhysicalAddress.None);
		}

		public IPInterfaceProperties GetIPProperties()
		{
			return new IPInterfaceProperties(m_interface.GetIPProperties());
		}

		/// <summary>Returns the value, or the given one where this platform does not support the member.</summary>
		internal static T Read<T>(Func<T> value, T unsupported)
		{
			try
			{
				return value();
			}
			catch (PlatformNotSupportedException)
			{
				return unsupported;
			}
			catch (NotImplementedException)
			{
				return unsupported;
			}
		}
	}

	public class IPInterfaceProperties
	{
		private readonly System.Net.NetworkInformation.IPInterfaceProperties m_properties;

		internal IPInterfaceProperties(System.Net.NetworkInformation.IPInterfaceProperties properties)
		{
			m_properties = properties;
		}

		public bool IsDynamicDnsEnabled { get { return NetworkInterface.Read(() => m_properties.IsDynamicDnsEnabled, false); } }
		public string DnsSuffix { get { return NetworkInterface.Read(() => m_properties.DnsSuffix, string.Empty); } }

		public UnicastIPAddressInformationCollection UnicastAddresses
		{
			get { return UnicastIPAddressInformationImplCollection.LinuxFromList(m_properties.UnicastAddresses.Select(a => a.Address).ToList()); }
		}

		public IPAddressCollection DnsAddresses { get { return Addresses(() => m_properties.DnsAddresses); } }
		public IPAddressCollection WinsServersAddresses { get { return Addresses(() => m_properties.WinsServersAddresses); } }
		public IPAddressCollection DhcpServerAddresses { get { return Addresses(() => m_properties.DhcpServerAddresses); } }

		public GatewayIPAddressInformationCollection GatewayAddresses
		{
			get
			{
				var gateways = new IPAddressCollection();
				foreach (var gateway in NetworkInterface.Read(() => m_properties.GatewayAddresses.ToList(), new List<System.Net.NetworkInformation.GatewayIPAddressInformation>()))
					gateways.Add(gateway.Address);
				return new LinuxGatewayIPAddressInformationCollection(gateways);
			}
		}

		public IPv4InterfaceProperties GetIPv4Properties()
		{
			return new IPv4InterfaceProperties(NetworkInterface.Read(() => m_properties.GetIPv4Properties(), null));
		}

		public IPv6InterfaceProperties GetIPv6Properties()
		{
			var properties = NetworkInterface.Read(() => m_properties.GetIPv6Properties(), null);
			return properties == null ? null : new IPv6InterfacePropertiesImpl(properties.Index, properties.Mtu);
		}

		private static IPAddressCollection Addresses(Func<IEnumerable<IPAddress>> addresses)
		{
			var result = new IPAddressCollection();
			foreach (var address in NetworkInterface.Read(() => addresses().ToList(), new List<IPAddress>()))
				result.Add(address);
			result.SetReadOnly();
			return result;
		}
	}

	public class IPv4InterfaceProperties
	{
		private readonly System.Net.NetworkInformation.IPv4InterfaceProperties m_properties;

		internal IPv4InterfaceProperties(System.Net.NetworkInformation.IPv4InterfaceProperties properties)
		{
			m_properties = properties;
		}

		public bool IsAutomaticPrivateAddressingActive { get { return m_properties != null && NetworkInterface.Read(() => m_properties.IsAutomaticPrivateAddressingActive, false); } }
		public bool IsDhcpEnabled { get { return m_properties != null && NetworkInterface.Read(() => m_properties.IsDhcpEnabled, false); } }
	}

	class IPv6InterfacePropertiesImpl : IPv6InterfaceProperties
	{
		private readonly int m_index;
		private readonly int m_mtu;

		public IPv6InterfacePropertiesImpl(int index, int mtu)
		{
			m_index = index;
			m_mtu = mtu;
		}

		public override int Index { get { return m_index; } }
		public override int Mtu { get { return m_mtu; } }
	}

	public abstract class UnicastIPAddressInformation : IPAddressInformation
	{
		public abstract IPAddress IPv4Mask { get; }
		public abstract long DhcpLeaseLifetime { get; }
		public abstract long AddressValidLifetime { get; }
		public abstract DuplicateAddressDetectionState DuplicateAddressDetectionState { get; }
	}

	/// <summary>An address read on Linux/Mac, where the mask and the lease are not known.</summary>
	class LinuxUnicastIPAddressInformation : UnicastIPAddressInformation
	{
		private readonly IPAddress m_address;

		public LinuxUnicastIPAddressInformation(IPAddress address)
		{
			m_address = address;
		}

		public override IPAddress Address { get { return m_address; } }
		public override bool IsDnsEligible { get { return !m_address.ToString().StartsWith("169.254."); } }
		public override bool IsTransient { get { return false; } }
		public override IPAddress IPv4Mask { get { throw new NotImplementedException(); } }
		public override long DhcpLeaseLifetime { get { return 0; } }
		public override long AddressValidLifetime { get { return 0; } }
		public override DuplicateAddressDetectionState DuplicateAddressDetectionState { get { return DuplicateAddressDetectionState.Preferred; } }
		public override string ToString() { return m_address.ToString(); }
	}

	class MulticastIPAddressInformationImpl : IPAddressInformationImpl
	{
		public MulticastIPAddressInformationImpl(IPAddress address, bool isDnsEligible, bool isTransient)
			: base(address, isDnsEligible, isTransient)
		{
		}
	}

	/// <summary>A list that its owner fills through Add and then reports as read-only.</summary>
	public abstract class InformationCollection<T> : IEnumerable<T>
	{
		private readonly List<T> m_items = new List<T>();

		public virtual bool IsReadOnly { get { return false; } }
		public int Count { get { return m_items.Count; } }
		public T this[int index] { get { return m_items[index]; } }

		public virtual void Add(T item)
		{
			if (IsReadOnly)
				throw new NotSupportedException("The collection is read-only.");
			m_items.Add(item);
		}

		public IEnumerator<T> GetEnumerator()
		{
			return m_items.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public abstract class UnicastIPAddressInformationCollection : InformationCollection<UnicastIPAddressInformation> { }
	public abstract class MulticastIPAddressInformationCollection : InformationCollection<IPAddressInformation> { }
	public abstract class GatewayIPAddressInformationCollection : InformationCollection<GatewayIPAddressInformation> { }
	public abstract class IPAddressInformationCollection : InformationCollection<IPAddressInformation> { }
}
