/*
 * Mirrors several network-information types: abstract gateway and address descriptions with simple
 * implementations that hold constructor values, an IP address collection that can be frozen, and
 * collections that wrap plain IP addresses in those descriptions. Collections are filled first and
 * only then flagged read-only, so callers receive them in a finished state. Shared Empty instances
 * start read-only with no items.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace BelleFen.SystemInformation.Networking.MacOSX
{
	public abstract class GatewayIPAddressInformation
	{
		/// <summary>
		/// The <see cref="IPAddress"/> of the gateway.
		/// </summary>
		public abstract IPAddress Address { get; }
	}

	class GatewayIPAddressInformationImpl : GatewayIPAddressInformation
	{
		private IPAddress address;

		public GatewayIPAddressInformationImpl(IPAddress address)
		{
			this.address = address;
		}

		public override IPAddress Address { get { return this.address; } }
	}

	/// <summary>
	/// Converts an IPAddressCollection into gateway entries, one GatewayIPAddressInformationImpl
	/// per address, in enumeration order.
	/// </summary>
	class LinuxGatewayIPAddressInformationCollection : GatewayIPAddressInformationCollection
	{
		public static readonly LinuxGatewayIPAddressInformationCollection Empty =
			new LinuxGatewayIPAddressInformationCollection(true);

		bool is_readonly;

		private LinuxGatewayIPAddressInformationCollection(bool isReadOnly)
		{
			this.is_readonly = isReadOnly;
		}

		/// <summary>
		/// The entries are added while is_readonly is still false, and the flag is set to true only
		/// after the loop.
		/// </summary>
		public LinuxGatewayIPAddressInformationCollection(IPAddressCollection col)
		{
			foreach (IPAddress addr in col)
				this.Add(new GatewayIPAddressInformationImpl(addr));
			this.is_readonly = true;
		}

		public override bool IsReadOnly { get { return is_readonly; } }
	}

	/// <summary>
	/// Backed by a List that SetReadOnly can replace with a read-only wrapper; from then on,
	/// IsReadOnly reports true.
	/// </summary>
	public class IPAddressCollection :
		System.Collections.Generic.ICollection<System.Net.IPAddress>,
		IEnumerable<IPAddress>,
		System.Collections.IEnumerable
	{
		protected internal IPAddressCollection() { }

		IList<IPAddress> list = new List<IPAddress>();

		/// <summary>
		/// The cast to List works only while list is still the original List. After the first call,
		/// IsReadOnly is true, so a second call skips the cast instead of throwing
		/// InvalidCastException.
		/// </summary>
		internal void SetReadOnly()
		{
			if (!IsReadOnly) {
				list = ((List<IPAddress>)list).AsReadOnly ();
			}
		}

		/// <summary>
		/// Add, Clear and Remove throw NotSupportedException once the collection is frozen, while
		/// Contains, CopyTo, Count, enumeration and the indexer keep working.
		/// </summary>
		public virtual void Add(IPAddress address)
		{
			if (IsReadOnly)
				throw new System.NotSupportedException("The collection is read-only.");
			list.Add(address);
		}

		public virtual void Clear()
		{
			if (IsReadOnly)
				throw new System.NotSupportedException("The collection is read-only.");
			list.Clear();
		}

		public virtual bool Contains(IPAddress address)
		{
			return ((IList<IPAddress>)list).Contains(address);
		}

		public virtual void CopyTo(IPAddress[] array, int offset)
		{
			list.CopyTo(array, offset);
		}

		public virtual IEnumerator<IPAddress> GetEnumerator()
		{
			return list.GetEnumerator();
		}

		public virtual bool Remove(IPAddress address)
		{
			if (IsReadOnly)
				throw new System.NotSupportedException("The collection is read-only.");
			return ((IList<IPAddress>)list).Remove (address);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return list.GetEnumerator();
		}

		public virtual int Count {
			get {
				return list.Count;
			}
		}

		public virtual bool IsReadOnly {
			get {
				return list.IsReadOnly;
			}
		}

		/// <summary>
		/// The indexer is get-only, so even a writable collection changes only through Add, Clear
		/// or Remove.
		/// </summary>
		public virtual IPAddress this[int index] { get { return list[index]; } }
	}

	public abstract class IPAddressInformation
	{
		/// <summary>
		/// The <see cref="IPAddress"/> assigned to the network interface.
		/// </summary>
		public abstract IPAddress Address { get; }

		/// <summary>
		/// True if the <see cref="IPAddress"/> is valid for use
		/// in an application's DNS set.
		/// </summary>
		public abstract bool IsDnsEligible { get; }

		/// <summary>
		/// True if the <see cref="IPAddress"/> is transient in nature.
		/// </summary>
		public abstract bool IsTransient { get; }
	}

	class IPAddressInformationImpl : IPAddressInformation
	{
		private IPAddress address;
		private bool is_dns_eligible;
		private bool is_transient;

		public IPAddressInformationImpl(IPAddress address, bool isDnsEligible, bool isTransient)
		{
			this.address = address;
			is_dns_eligible = isDnsEligible;
			is_transient = isTransient;
		}

		public override IPAddress Address { get { return this.address; } }
		public override bool IsDnsEligible { get { return this.is_dns_eligible; } }
		public override bool IsTransient { get { return this.is_transient; } }
	}

	class IPAddressInformationImplCollection : IPAddressInformationCollection
	{
		public static readonly IPAddressInformationImplCollection Empty =
			new IPAddressInformationImplCollection(true);

		bool is_readonly;

		private IPAddressInformationImplCollection(bool isReadOnly)
		{
			is_readonly = isReadOnly;
		}

		public override bool IsReadOnly { get { return is_readonly; } }

		/// <summary>
		/// Every address is wrapped as neither DNS-eligible nor transient. The collection is built
		/// writable, filled, and then flagged read-only before it is returned; for example, two
		/// addresses give a read-only collection of two entries.
		/// </summary>
		public static IPAddressInformationImplCollection LinuxFromAnycast(IList<IPAddress> addresses)
		{
			var col = new IPAddressInformationImplCollection (false);
			foreach (IPAddress addr in addresses)
				col.Add(new IPAddressInformationImpl(addr, false, false));
			col.is_readonly = true;
			return col;
		}
	}

	public abstract class IPv6InterfaceProperties
	{
		public abstract int Index { get; }
		public abstract int Mtu { get; }
	}
}
