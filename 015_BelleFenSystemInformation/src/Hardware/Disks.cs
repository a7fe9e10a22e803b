/*
 * Queries the local WMI cimv2 namespace for fixed physical disk drives and for logical volumes,
 * and turns each result into an object whose values cannot change. The static Disks properties
 * build a new collection on every read. The collection constructor runs the query, copies every
 * returned management object into a HardDisk or LogicalDisk, and disposes the WMI searcher and its
 * results before returning. After construction each collection reads only its own list, and its
 * totals and enumerator take a lock on that list. LogicalDisk is a data contract whose private
 * fields carry the values, and the nested enumerations give types to the numeric WMI codes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Threading;
using System.Runtime.Serialization;

namespace BelleFen.SystemInformation.Hardware
{
	public static class Disks
	{
		#region Public Properties

		/// <summary>
		/// Each read builds a new HardDiskCollection, so every access runs a fresh WMI query and
		/// returns a separate snapshot; keep the result if it is needed more than once.
		/// </summary>
		public static HardDiskCollection HardDisks
		{
			get { return new HardDiskCollection(); }
		}

		/// <summary>
		/// As with HardDisks, each read runs a new Win32_LogicalDisk query and returns a new
		/// snapshot.
		/// </summary>
		public static LogicalDiskCollection LogicalDisks
		{
			get { return new LogicalDiskCollection(); }
		}

		#endregion

		#region Public Classes

		/// <summary>
		/// Holds the fixed disks found when it was constructed and never refreshes, so later disk
		/// changes need a new instance from Disks.HardDisks.
		/// </summary>
		public class HardDiskCollection
			: System.Collections.Generic.IEnumerable<HardDisk>
		{
			#region Private Data

			private readonly List<HardDisk> m_hardDisks = new List<HardDisk>();

			#endregion

			#region Constructor

			/// <summary>
			/// The query runs inside the constructor, so any exception it throws propagates out of
			/// the Disks.HardDisks getter rather than out of enumeration.
			/// </summary>
			internal HardDiskCollection()
			{
				var scope = new ManagementScope("\\\\.\\root\\cimv2");
				// Sets the connection timeout of the local-machine scope to 1500 ms, that is 1.5
				// seconds.
				scope.Options.Timeout = TimeSpan.FromMilliseconds(1500.0);

				// Only drives whose MediaType equals one of the two fixed-disk strings are
				// returned; if none match, the collection is empty and TotalCapacity is 0.
				var query = new ObjectQuery(
					"SELECT * FROM Win32_DiskDrive" +
					" WHERE (MediaType='Fixed hard disk media') OR (MediaType='Fixed hard disk')");

				// Both the searcher and the result collection are disposed on leaving this block,
				// so each HardDisk must copy every value it needs in its constructor.
				using (var searcher = new ManagementObjectSearcher(scope, query))
				using (var collection = searcher.Get())
				{
					foreach (ManagementObject item in collection)
					{
						m_hardDisks.Add(new HardDisk(item));
					}
				}
			}

			#endregion

			#region Public Properties

			/// <summary>
			/// Sums Capacity over every disk in the snapshot; for example, disks of 500,000,000,000
			/// and 250,000,000,000 bytes give 750,000,000,000, and an empty collection gives 0.
			/// </summary>
			public UInt64 TotalCapacity
			{
				get
				{
					UInt64 result = 0;

					lock (m_hardDisks)
					{
						foreach (var logicalDisk in m_hardDisks)
							result += logicalDisk.Capacity;
					}

					return result;
				}
			}

			#endregion

			#region Public Methods

			public IEnumerator<HardDisk> GetEnumerator()
			{
				IEnumerator<HardDisk> result;
				// The lock is held only while the List enumerator is obtained; the caller iterates
				// after the lock is released.
				lock (m_hardDisks)
				{
					result = m_hardDisks.GetEnumerator();
				}
				return result;
			}

			#endregion

			#region IEnumerable Members

			/// <summary>
			/// Non-generic enumeration forwards to the generic enumerator.
			/// </summary>
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			#endregion
		}

		// http://msdn2.microsoft.com/en-us/library/aa394132%28VS.85%29.aspx
		public class HardDisk
		{
			#region Constructor

			/// <summary>
			/// Copies each Win32_DiskDrive property into an auto-property; the object keeps no
			/// reference to the management object afterwards.
			/// </summary>
			internal HardDisk(ManagementObject hardDiskObject)
			{
				// Convert.ToInt32 turns a missing (null) Index into 0 instead of throwing, and
				// Partitions below is handled the same way.
				Index = Convert.ToInt32(hardDiskObject["Index"]);
				// A missing Availability falls back to Availability.Unknown (2); otherwise the
				// direct cast unboxes the WMI value, so the boxed value must be a UInt16 like the
				// enum's underlying type.
				Availability = hardDiskObject["Availability"] != null ? (Availability)hardDiskObject["Availability"] : Availability.Unknown;
				Name = (string)hardDiskObject["Caption"];
				Manufacturer = (string)hardDiskObject["Manufacturer"];
				Model = (string)hardDiskObject["Model"];
				SerialNumber = (string)hardDiskObject["SerialNumber"];
				// Size is unboxed straight to UInt64, so the boxed value must be exactly a UInt64.
				Capacity = (UInt64)hardDiskObject["Size"];
				Partitions = Convert.ToInt32(hardDiskObject["Partitions"]);
				MediaType = (string)hardDiskObject["MediaType"];
				InterfaceType = (string)hardDiskObject["InterfaceType"];

				// In System Information on XP SP3 this reported IDE on a SATA device
				if (String.Equals(InterfaceType, "SCSI", StringComparison.OrdinalIgnoreCase))
				{
					InterfaceType = "SATA/SCSI";
				}
				Status = (string)hardDiskObject["Status"];
			}

			#endregion

			#region Public Properties

			public int Index { get; private set; }
			public Availability Availability { get; private set; }
			public string Name { get; private set; }
			public string Manufacturer { get; private set; }
			public string Model { get; private set; }
			public string SerialNumber { get; private set; }
			public UInt64 Capacity { get; private set; }
			public int Partitions { get; private set; }
			public string MediaType { get; private set; }
			public string InterfaceType { get; private set; }
			public string Status { get; private set; }

			#endregion
		}

		/// <summary>
		/// Holds the logical disks found at construction; this query has no WHERE clause, so every
		/// logical disk WMI returns is included, whatever its DriveType.
		/// </summary>
		public class LogicalDiskCollection
			: System.Collections.Generic.IEnumerable<LogicalDisk>
		{
			#region Private Data

			private readonly List<LogicalDisk> m_logicalDisks = new List<LogicalDisk>();

			#endregion

			#region Constructor

			internal LogicalDiskCollection()
			{
				var scope = new ManagementScope("\\\\.\\root\\cimv2");
				// Uses the same local scope and 1500 ms connection timeout as HardDiskCollection.
				scope.Options.Timeout = TimeSpan.FromMilliseconds(1500.0);

				var query = new ObjectQuery("SELECT * FROM Win32_LogicalDisk");

				using (var searcher = new ManagementObjectSearcher(scope, query))
				using (var collection = searcher.Get())
				{
					foreach (ManagementObject item in collection)
					{
						m_logicalDisks.Add(new LogicalDisk(item));
					}
				}
			}

			#endregion

			#region Public Properties

			public UInt64 TotalCapacity
			{
				get
				{
					UInt64 result = 0;

					lock (m_logicalDisks)
					{
						foreach (var logicalDisk in m_logicalDisks)
							result += logicalDisk.Capacity;
					}

					return result;
				}
			}

			/// <summary>
			/// Sums Free over every logical disk; a volume whose FreeSpace was missing adds 0, so
			/// 40,000,000,000 bytes free plus such a volume gives 40,000,000,000.
			/// </summary>
			public UInt64 TotalFree
			{
				get
				{
					UInt64 result = 0;

					lock (m_logicalDisks)
					{
						foreach (var logicalDisk in m_logicalDisks)
							result += logicalDisk.Free;
					}

					return result;
				}
			}

			#endregion

			#region Public Methods

			public IEnumerator<LogicalDisk> GetEnumerator()
			{
				IEnumerator<LogicalDisk> result;
				lock (m_logicalDisks)
				{
					result = m_logicalDisks.GetEnumerator();
				}
				return result;
			}

			#endregion

			#region IEnumerable Members

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			#endregion
		}

		/// <summary>
		/// Only the DataMember fields are serialized, not the properties, so renaming a field
		/// changes the serialized form.
		/// </summary>
		[DataContract]
		public class LogicalDisk
		{
			#region Private Data

			[DataMember]
			private readonly Access m_access;
			[DataMember]
			private readonly bool m_compressed;
			[DataMember]
			private readonly string m_name;
			[DataMember]
			private readonly LogicalDriveType m_driveType;
			[DataMember]
			private readonly string m_fileSystem;
			[DataMember]
			private readonly UInt64 m_free;
			[DataMember]
			private readonly MediaType m_mediaType;
			[DataMember]
			private readonly string m_purpose;
			[DataMember]
			private readonly UInt64 m_capacity;
			[DataMember]
			private readonly string m_status;
			[DataMember]
			private readonly bool m_supportsDiskQuotas;
			[DataMember]
			private readonly bool m_supportsFileBasedCompression;
			[DataMember]
			private readonly bool m_volumeDirty;
			[DataMember]
			private readonly string m_volumeName;
			[DataMember]
			private readonly string m_volumeSerialNumber;

			#endregion

			#region Constructor

			/// <summary>
			/// Each missing WMI value gets a default, so FileSystem, VolumeName and
			/// VolumeSerialNumber never return null; Name, Purpose and Status are copied as they
			/// are and may be null.
			/// </summary>
			internal LogicalDisk(ManagementObject logicalDiskObject)
			{
				m_access = logicalDiskObject["Access"] != null ? (Access)logicalDiskObject["Access"] : Access.Unknown;
				m_compressed = logicalDiskObject["Compressed"] != null ? (bool)logicalDiskObject["Compressed"] : false;
				m_name = (string)logicalDiskObject["Caption"];
				// DriveType has no null check, and the cast unboxes directly, so the boxed value
				// must be a UInt32 like the enum's underlying type.
				m_driveType = (LogicalDriveType)logicalDiskObject["DriveType"];
				// A missing file system becomes the text "(unknown)" rather than null or empty.
				m_fileSystem = logicalDiskObject["FileSystem"] != null ? (string)logicalDiskObject["FileSystem"] : "(unknown)";
				m_free = logicalDiskObject["FreeSpace"] != null ? (UInt64)logicalDiskObject["FreeSpace"] : 0;
				// A missing media type becomes 0, which is MediaType.Unknown.
				m_mediaType = logicalDiskObject["MediaType"] != null ? (MediaType)logicalDiskObject["MediaType"] : 0;
				m_purpose = (string)logicalDiskObject["Purpose"];
				// A missing Size becomes 0, as a missing FreeSpace does above, so such a volume
				// adds nothing to either collection total.
				m_capacity = logicalDiskObject["Size"] != null ? (UInt64)logicalDiskObject["Size"] : 0;
				m_status = (string)logicalDiskObject["Status"];
				m_supportsDiskQuotas = logicalDiskObject["SupportsDiskQuotas"] != null ? (bool)logicalDiskObject["SupportsDiskQuotas"] : false;
				m_supportsFileBasedCompression = logicalDiskObject["SupportsFileBasedCompression"] != null ? (bool)logicalDiskObject["SupportsFileBasedCompression"] : false;
				m_volumeDirty = logicalDiskObject["VolumeDirty"] != null ? (bool)logicalDiskObject["VolumeDirty"] : false;
				m_volumeName = logicalDiskObject["VolumeName"] != null ? (string)logicalDiskObject["VolumeName"] : String.Empty;
				m_volumeSerialNumber = logicalDiskObject["VolumeSerialNumber"] != null ? (string)logicalDiskObject["VolumeSerialNumber"] : String.Empty;
			}

			#endregion

			#region Public Properties

			public string FullName
			{
				get 
				{
					// Returns Name alone when there is no label; the constructor turns a missing
					// VolumeName into String.Empty, so volumes with no label take this path.
					if (String.IsNullOrEmpty(VolumeName))
						return Name;

					// Otherwise the label is added in parentheses, so Name "C:" and VolumeName
					// "System" give "C: (System)".
					return String.Format("{0} ({1})", Name, VolumeName); 
				}
			}
			public Access Access 
			{ 
				get { return m_access; } 
			}
			public bool Compressed 
			{ 
				get { return m_compressed; } 
			}
			public string Name 
			{ 
				get { return m_name; } 
			}
			public LogicalDriveType DriveType 
			{ 
				get { return m_driveType; } 
			}
			public string FileSystem 
			{ 
				get { return m_fileSystem; } 
			}
			public UInt64 Free
			{ 
				get { return m_free; } 
			}
			public MediaType MediaType 
			{ 
				get { return m_mediaType; } 
			}
			public string Purpose 
			{ 
				get { return m_purpose; } 
			}
			public UInt64 Capacity 
			{ 
				get { return m_capacity; } 
			}
			public string Status 
			{ 
				get { return m_status; } 
			}
			public bool SupportsDiskQuotas 
			{ 
				get { return m_supportsDiskQuotas; } 
			}
			public bool SupportsFileBasedCompression 
			{ 
				get { return m_supportsFileBasedCompression; } 
			}
			public bool VolumeDirty 
			{ 
				get { return m_volumeDirty; } 
			}
			public string VolumeName 
			{ 
				get { return m_volumeName; } 
			}
			public string VolumeSerialNumber 
			{ 
				get { return m_volumeSerialNumber; } 
			}

			#endregion
		}
		#endregion

		#region Public Enumerations

		// http://msdn.microsoft.com/en-us/library/ms879475.aspx
		// http://www.dmtf.org/standards/cim/cim_schema_v219
		// Numbers taken from CIM_DiskDrive Computer System Hard Disk Drive
		public enum Access : UInt16
		{
			/// <summary>
			/// Values come from unboxing the WMI Access property, and 0 is also the fallback the
			/// LogicalDisk constructor uses when that property is missing.
			/// </summary>
			Unknown = 0,
			Readable = 1,
			Writeable = 2,
			ReadWrite = 3,
			WriteOnce = 4,
		}

		// http://msdn.microsoft.com/en-us/library/aa394132.aspx
		public enum Availability : UInt16
		{
			/// <summary>
			/// Numbering starts at 1 and skips 6, so default(Availability) or any unlisted code
			/// still casts without error but matches no named member; HardDisk uses Unknown (2)
			/// when the property is absent.
			/// </summary>
			Other = 0x01,
			Unknown = 0x02,
			Running = 0x03,
			Warning = 0x04,
			Testing = 0x05,
			PoweredOff = 0x07,
			Offline = 0x08,
			OffDuty = 0x09,
			Degraded = 0x0A,
			NotInstalled = 0x0B,
			InstallError = 0x0C,
			PowerSaving_Unknown = 0x0D,
			PowerSaving_LowPowerMode = 0x0E,
			PowerSaving_Standby = 0x0F,
			PowerCycle = 0x10,
			PowerSaving_Warning = 0x11,
		}

		// http://msdn.microsoft.com/library/en-us/cimwin32/prodframe.asp?url=/library/en-us/cimwin32/html/cim_logicaldisk.asp
		public enum LogicalDriveType : UInt32
		{
			/// <summary>
			/// Each value is the WMI DriveType number as it stands, so 3 reads as LocalDisk and 4
			/// as NetworkDrive.
			/// </summary>
			Unknown = 0,
			NoRootDirectory = 1,
			RemovableDisk = 2,
			LocalDisk = 3,
			NetworkDrive = 4,
			CompactDisk = 5,
			RAMDisk = 6,
		}

		// This used to have the values and names, now this only has the values, so I took the names from the storagevt.doc
		// http://msdn.microsoft.com/en-us/library/cc976832.aspx
		public enum MediaType : UInt32
		{
			/// <summary>
			/// Unknown (0) is what LogicalDisk stores when MediaType is missing; the Description
			/// attributes hold display text that can be read back through reflection.
			/// </summary>
			Unknown = 0,
			[Description("5 1/4 Inch Floppy - 1.20 MB")]
			Floppy_525_120 = 1,
			[Description("3 1/2 Inch Floppy - 1.44 MB")]
			Floppy_35_144 = 2,
			[Description("3 1/2 Inch Floppy - 2.88 MB")]
			Floppy_35_288 = 3,
			[Description("3 1/2 Inch Floppy - 20.8 MB")]
			Floppy_35_208M = 4,
			[Description("3 1/2 Inch Floppy - 720 KB")]
			Floppy_35_720 = 5,
			[Description("5 1/4 Inch Floppy - 360 KB")]
			Floppy_525_360 = 6,
			[Description("5 1/4 Inch Floppy - 320 KB")]
			Floppy_525_320 = 7,
			[Description("5 1/4 Inch Floppy - 320 KB (1024 bytes/sector)")]
			Floppy_525_320_1024 = 8,
			[Description("5 1/4 Inch Floppy - 180 KB")]
			Floppy_525_180 = 9,
			[Description("5 1/4 Inch Floppy - 160 KB")]
			Floppy_525_160 = 10,
			[Description("Removable Media")]
			Not_Floppy = 11,
			[Description("Hard Disk")]
			HardDisk = 12,
			[Description("3 1/2 Inch Floppy - 120 MB")]
			Floppy_35_120M = 13,
			[Description("3 1/2 Inch Floppy - 640 KB")]
			Floppy_35_640 = 14,
			[Description("5 1/4 Inch Floppy - 640 KB")]
			Floppy_525_640 = 15,
			[Description("5 1/4 Inch Floppy - 720 KB")]
			Floppy_525_720 = 16,
			[Description("3 1/2 Inch Floppy - 1.20 MB")]
			Floppy_35_120 = 17,
			[Description("3 1/2 Inch Floppy - 1.23 MB")]
			Floppy_35_123 = 18,
			[Description("5 1/4 Inch Floppy - 1.23 MB")]
			Floppy_525_123 = 19,
			[Description("3 1/2 Inch Floppy - 128 MB")]
			Floppy_35_128M = 20,
			[Description("3 1/2 Inch Floppy - 230 MB")]
			Floppy_35_230M = 21,
			[Description("8 Inch Floppy - 256 KB")]
			Floppy_8_256 = 22,
		}

		#endregion
	}
}
