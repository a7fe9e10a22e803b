using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;

#if ! NET_2_0
#endif

namespace BelleFen.SystemInformation.Networking
{
	/// <summary>
	/// IPv4 Address Information
	/// </summary>
	[DataContract]
	public class InterfaceIPv4Address : InterfaceAddress
	{
		private const int AF_INET = 2;
		private const int AF_INET6 = 10;
		private const int AF_PACKET = 17;

		#region Public Methods and Operators

		private struct sockaddr_in
		{
			public ushort sin_family;
			public ushort sin_port;
			public uint sin_addr;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct ifaddrs
		{
			public IntPtr ifa_next;
			public string ifa_name;
			public uint ifa_flags;
			public IntPtr ifa_addr;
			public IntPtr ifa_netmask;
			public ifa_ifu ifa_ifu;
			public IntPtr ifa_data;
		}

		[StructLayout(LayoutKind.Explicit)]
		private struct ifa_ifu
		{
			[FieldOffset(0)]
			public IntPtr ifu_broadaddr;
			[FieldOffset(0)]
			public IntPtr ifu_dstaddr;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
		private struct in6_addr
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public byte[] u6_addr8;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
		private struct sockaddr_in6
		{
			public ushort sin6_family;
			public ushort sin6_port;
			public uint sin6_flowinfo;

			public in6_addr sin6_addr;
			public uint sin6_scope_id;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		private struct sockaddr_ll
		{
			public ushort sll_family;
			public ushort sll_protocol;
			public int sll_ifindex;
			public ushort sll_hatype;
			public byte sll_pkttype;
			public byte sll_halen;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			public byte[] sll_addr;
		}

		[DllImport("libc")]
		private static extern int getifaddrs(out IntPtr ifap);

		[DllImport("libc")]
		private static extern void freeifaddrs(IntPtr ifap);

		internal InterfaceIPv4Address(Interface networkInterface, UnicastIPAddressInformation unicastAddress,
			IPv4InterfaceProperties ipInterfaceProperties)
			: base(networkInterface, unicastAddress)
		{
			// Mono >=2.10 screws this up
			// Also output of ToString() changed between Mono 2.6[.7] and 2.10
			if (unicastAddress.Address.Equals(IPAddress.Loopback))
			{
				this.m_subnetMask = IPAddress.None;
				this.m_isAutomatic = true;
				this.m_isDhcp = false;
			}
			else
			{
				try
				{
					// we may not have an IPv4Mask with some kernels
					this.m_subnetMask = unicastAddress.IPv4Mask;
				}
				catch (NotImplementedException)
				{
					// no IPv4Mask? Thanks Mono, for making this 
					// inconsistent here as well, so we have to get it 
					// the ugly dangerous way 
					String ipv4MaskString = GetIPv4Mask(networkInterface.Name);
					if (!String.IsNullOrEmpty(ipv4MaskString))
					{
						this.m_subnetMask = IPAddress.Parse(ipv4MaskString);
					}
				}
				if (ipInterfaceProperties != null)
				{
					this.m_isAutomatic = ipInterfaceProperties.IsAutomaticPrivateAddressingActive;
					this.m_isDhcp = ipInterfaceProperties.IsDhcpEnabled;
				}
				else
				{
					// this information isn't readily available, so 
					// this is the kind of magic that is needed
					this.m_isAutomatic = unicastAddress.Address.ToString().StartsWith("169.");
					this.m_isDhcp = OperatingSystem.PlatformID == PlatformID.WinNT && unicastAddress.DhcpLeaseLifetime != 0;
				}
			}

			this.m_dhcpLeaseLifetime = OperatingSystem.PlatformID == PlatformID.WinNT
				? TimeSpan.FromSeconds(unicastAddress.DhcpLeaseLifetime)
				: TimeSpan.Zero; // Mono throws NotImplementedException at this time
		}


		internal InterfaceIPv4Address(Interface networkInterface, MacOSX.UnicastIPAddressInformation unicastAddress,
			MacOSX.IPv4InterfaceProperties ipInterfaceProperties)
			: base(networkInterface, unicastAddress)
		{
			// Mono >=2.10 screws this up
			// Also output of ToString() changed between Mono 2.6[.7] and 2.10
			if (unicastAddress.Address.Equals(IPAddress.Loopback))
			{
				this.m_subnetMask = IPAddress.None;
				this.m_isAutomatic = true;
				this.m_isDhcp = false;
			}
			else
			{
				try
				{
					// we may not have an IPv4Mask with some kernels
					this.m_subnetMask = unicastAddress.IPv4Mask;
				}
				catch (NotImplementedException)
				{
					// no IPv4Mask? Thanks Mono, for making this 
					// inconsistent here as well, so we have to get it 
					// the ugly dangerous way 
					String ipv4MaskString = GetIPv4Mask(networkInterface.Name);
					if (!String.IsNullOrEmpty(ipv4MaskString))
					{
						this.m_subnetMask = IPAddress.Parse(ipv4MaskString);
					}
					else
						this.m_subnetMask = IPAddress.None;
				}
				if (ipInterfaceProperties != null)
				{
					this.m_isAutomatic = ipInterfaceProperties.IsAutomaticPrivateAddressingActive;
					this.m_isDhcp = ipInterfaceProperties.IsDhcpEnabled;
				}
				else
				{
					// this information isn't readily available, so 
					// this is the kind of magic that is needed
					this.m_isAutomatic = unicastAddress.ToString().StartsWith("169.");
					this.m_isDhcp = (unicastAddress.DhcpLeaseLifetime != 0);
				}
			}

			this.m_dhcpLeaseLifetime = OperatingSystem.PlatformID == PlatformID.WinNT
				? TimeSpan.FromSeconds(unicastAddress.DhcpLeaseLifetime)
				: TimeSpan.Zero; // Mono throws NotImplementedException at this time
		}

		/// <summary>
		/// The subnet mask for this <see cref="InterfaceIPv4Address"/>
		/// </summary>
		public IPAddress SubnetMask { get { return this.m_subnetMask; } }

		/// <summary>
		/// <para>Gets a value indicating whether this <see cref="InterfaceIPv4Address"/> has automatic 
		/// private addressing enabled.</para>
		/// <para>Automatic private addressing defines a range of IP addresses that will be auto-
		/// assigned to interfaces that do not have a dynamically assigned address.</para>
		/// </summary>
		public bool IsAutomatic { get { return this.m_isAutomatic; } }

		/// <summary>
		/// <para>Gets a value indicating whether the Dynamic Host Configuration Protocol (DHCP) server
		/// can dynamically configure a given <see cref="NetworkInterface"/> or adapter when it is attached
		/// to the network.</para>
		/// </summary>
		public bool IsDHCP { get { return this.m_isDhcp; } }

		/// <summary>
		/// <para>Gets the length of time for which this <see cref="InterfaceIPv4Address"/> lease is valid</para>
		/// <remarks>This property is currently unsupported on POSIX systems</remarks>
		/// </summary>
		public TimeSpan DhcpLeaseLifetime { get { return this.m_dhcpLeaseLifetime; } }
		#endregion

		[DataMember]
		readonly System.Net.IPAddress m_subnetMask;
		[DataMember]
		readonly bool m_isAutomatic;
		[DataMember]
		readonly bool m_isDhcp;
		[DataMember]
		readonly TimeSpan m_dhcpLeaseLifetime;

		private static String GetIPv4Mask(String networkInterfaceName)
		{
			IntPtr ifaphead;

			if (getifaddrs(out ifaphead) != 0)
			{
				throw new SystemException("getifaddrs() failed");
			}

			try
			{
				IntPtr ifap = ifaphead;
				while (ifap != IntPtr.Zero)
				{
					ifaddrs addr = (ifaddrs)Marshal.PtrToStructure(ifap, typeof(ifaddrs));
					String ifa_name = addr.ifa_name;

					if (addr.ifa_addr != IntPtr.Zero)
					{
						sockaddr_in saddr = (sockaddr_in)Marshal.PtrToStructure(addr.ifa_addr, typeof(sockaddr_in));

						switch (saddr.sin_family)
						{
							case AF_INET6:
								// IPv6 subnets aren't as easy to calculate
								break;

							case AF_INET:
								if (ifa_name == networkInterfaceName)
								{
									sockaddr_in saddrMask = (sockaddr_in)Marshal.PtrToStructure(addr.ifa_netmask, typeof(sockaddr_in));

									IPAddress maskAddress = new IPAddress(saddrMask.sin_addr);
									return maskAddress.ToString();
								}
								break;

							case AF_PACKET:
								sockaddr_ll saddr_ll = (sockaddr_ll)Marshal.PtrToStructure(addr.ifa_addr, typeof(sockaddr_ll));
								// it seems we don't need the MAC -> 
								// continue to next item
								if (saddr_ll.sll_halen > saddr_ll.sll_addr.Length)
								{
									ifap = addr.ifa_next;
									continue;
								}
								break;
						}
					}
					ifap = addr.ifa_next;
				}
			}
			finally
			{
				freeifaddrs(ifaphead);
			}

			return null;
		}
	}

	/// <summary>
	/// IPv6 Address Information
	/// </summary>
	[DataContract]
	public class InterfaceIPv6Address : InterfaceAddress
	{
		internal InterfaceIPv6Address(Interface networkInterface, UnicastIPAddressInformation unicastAddress,
			IPv6InterfaceProperties ipInterfaceProperties)
			: base(networkInterface, unicastAddress)
		{ }

		internal InterfaceIPv6Address(Interface networkInterface, MacOSX.UnicastIPAddressInformation unicastAddress,
			MacOSX.IPv6InterfaceProperties ipInterfaceProperties)
			: base(networkInterface, unicastAddress)
		{ }
	}
}
