/*
 * Reads the installed physical memory modules from WMI into Memory objects and adds up their
 * capacity. MemoryDevices.Installed builds a new MemoryCollection on every read, and its
 * constructor acts according to the platform. Only on WinNT does it query Win32_PhysicalMemory,
 * adding each module's Capacity to a running total while it fills the list. On MacOSX and on any
 * other platform the collection stays empty and its total is 0.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.Serialization;

namespace BelleFen.SystemInformation.Hardware
{
	/// <summary>Retrieves information about memory devices, like RAM sticks</summary>
	// http://msdn2.microsoft.com/en-us/library/aa394347%28VS.85%29.aspx
	public static class MemoryDevices
	{
		#region Public Properties

		/// <summary>
		/// Every read runs the constructor again and returns a separate snapshot.
		/// </summary>
		public static MemoryCollection Installed
		{
			get { return new MemoryCollection(); }
		}

		#endregion

		#region Public Classes

		public class MemoryCollection : System.Collections.Generic.IEnumerable<Memory>
		{
			#region Private Data

			/// <summary>
			/// Set only in the constructor; TotalCapacity returns this value and does not add up
			/// the list again.
			/// </summary>
			private readonly ulong m_capacityTotal = 0;
			private readonly List<Memory> m_memory = new List<Memory>();

			#endregion

			#region Constructor

			internal MemoryCollection()
			{

				switch (OperatingSystem.PlatformID)
				{
					case PlatformID.MacOSX:
					break;

					case PlatformID.WinNT:
						var scope = new ManagementScope("\\\\.\\root\\cimv2");
						scope.Options.Timeout = TimeSpan.FromMilliseconds(1500.0);

						var query = new ObjectQuery("SELECT * FROM Win32_PhysicalMemory");

						using (var searcher = new ManagementObjectSearcher(scope, query))
						using (var collection = searcher.Get())
						{
							foreach (ManagementObject item in collection)
							{
								var memory = new Memory(item);
								// The total grows as each module is added, so two modules of
								// 4,294,967,296 bytes give 8,589,934,592.
								m_capacityTotal += memory.Capacity;
								m_memory.Add(memory);
							}
						}
					break;
				}
			}

			#endregion

			#region Public Properties

			public ulong TotalCapacity
			{
				get { return m_capacityTotal; }
			}

			#endregion

			#region IEnumerable<Memory> Members

			public IEnumerator<Memory> GetEnumerator()
			{
				return m_memory.GetEnumerator();
			}

			#endregion

			#region IEnumerable Members

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			#endregion
		}

		[DataContract]
		public class Memory
		{
			#region Private Data

			[DataMember]
			private readonly ulong m_capacity;
			[DataMember]
			private readonly MemoryType m_type;
			[DataMember]
			private readonly string m_speed;

			#endregion

			#region Constructor

			/// <summary>
			/// Capacity and MemoryType are unboxed directly, while Speed falls back to 0 when it is
			/// missing.
			/// </summary>
			internal Memory(ManagementObject managementObject)
			{
				m_capacity = (UInt64)managementObject["Capacity"];
				m_type = (MemoryType)managementObject["MemoryType"];

				uint speed = managementObject["Speed"] != null ? (uint)managementObject["Speed"] : 0;

				const uint mhzLimit = 66; //15ns
				// A speed of 0, which includes a missing one, becomes "(unknown)". Values of 66 or
				// more are shown in Mhz, so 1333 gives "1,333 Mhz", and smaller values in ns, so
				// 60 gives "60 ns". The group separator follows the current culture.
				if (speed <= 0) m_speed = "(unknown)";
				else if (speed >= mhzLimit) m_speed = String.Format("{0:#,##0} Mhz", speed);
				else m_speed = String.Format("{0:#,##0} ns", speed);
			}

			#endregion

			#region Public Properties

			public ulong Capacity { get { return m_capacity; } }
			public MemoryType Type { get { return m_type; } }
			public string Speed { get { return m_speed; } }

			#endregion
		}

		#endregion

		#region Public Values

		// http://msdn.microsoft.com/en-us/library/aa394347.aspx
		public enum MemoryType : ushort
		{
			Unknown = 0,
			Other = 1,
			DRAM = 2,
			Cache = 4,
			EDO = 5,
			EDRAM = 6,
			VRAM = 7,
			SRAM = 8,
			RAM = 9,
			ROM = 10,
			Flash = 11,
			EEPROM = 12,
			FEPROM = 13,
			EPROM = 14,
			CDRAM = 15,
			threeDRAM = 16,
			SDRAM = 17,
			SGRAM = 18,
			RDRAM = 19,
			DDR = 20,
			DDR2 = 21,
			DDR3 = 22,
		}

		#endregion
	}
}
