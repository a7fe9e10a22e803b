/*
 * Lists USB devices by walking WMI's controller-to-device associations. Peripherals.Installed
 * builds a new UsbDeviceCollection on each read. The constructor queries Win32_USBControllerDevice
 * and follows each association's Dependent path to the device's own management object. It loads
 * that object and copies four of its properties into a serializable UsbDevice. The nested
 * Availability and ConfigManagerErrorCode enumerations give types to the numeric codes, and the
 * error code uses uint.MaxValue to mark a missing value.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.Serialization;

namespace BelleFen.SystemInformation.Hardware
{
	public static class Peripherals
	{
		#region Public Properties

		/// <summary>
		/// Each read runs the WMI query again and returns a new snapshot.
		/// </summary>
		public static UsbDeviceCollection Installed
		{
			get { return new UsbDeviceCollection(); }
		}

		#endregion

		#region Public Classes

		public class UsbDeviceCollection
			: IEnumerable<UsbDevice>
		{
			#region Private Data

			private readonly List<UsbDevice> m_devices = new List<UsbDevice>();

			#endregion

			#region Constructor

			internal UsbDeviceCollection()
			{
				var scope = new ManagementScope("\\\\.\\root\\cimv2");
				scope.Options.Timeout = TimeSpan.FromMilliseconds(1500.0);

				var query = new ObjectQuery("SELECT * FROM Win32_USBControllerDevice");

				// The controller/device associations allow following the USB Controllers
				//  back to the USB Devices
				using (var searcher = new ManagementObjectSearcher(scope, query))
				using (var collection = searcher.Get())
				{
					foreach (ManagementObject item in collection)
					{
						// Dependent holds the WMI object path of the device end of the
						// association; the device object is built from that path alone, not from
						// the scope configured above.
						var objectPath = (string)item["Dependent"];
						using (var deviceObject = new ManagementObject(objectPath) {})
						{
							// Get binds the object and fetches its properties before the UsbDevice
							// constructor reads them.
							deviceObject.Get();
							// The device object is disposed after UsbDevice copies its values, so
							// the UsbDevice keeps no reference to it.
							m_devices.Add(new UsbDevice(deviceObject));
						}
					}
				}
			}

			#endregion

			#region IEnumerable<UsbDevice> Members

			public IEnumerator<UsbDevice> GetEnumerator()
			{
				return m_devices.GetEnumerator();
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
		public class UsbDevice
		{
			#region Private Data

			[DataMember]
			private readonly string m_name;
			[DataMember]
			private readonly string m_manufacturer;
			[DataMember]
			private readonly Availability m_availability;
			[DataMember]
			private readonly ConfigManagerErrorCode m_errorCode;

			#endregion

			#region Constructor

			/// <summary>
			/// Name is taken from the device's Description property, not from its Name.
			/// </summary>
			internal UsbDevice(ManagementObject usbDeviceObject)
			{
				m_name = (string)usbDeviceObject["Description"];
				m_manufacturer = (string)usbDeviceObject["Manufacturer"];
				// A missing Availability becomes Availability.Unknown, which is 2 in this
				// enumeration.
				m_availability = usbDeviceObject["Availability"] != null ? (Availability)usbDeviceObject["Availability"] : Availability.Unknown;
				// A missing error code becomes UInt32.MaxValue, which is
				// ConfigManagerErrorCode.Unknown. A present value is unboxed to the enum,
				// converted to uint and cast back, so it must be boxed as a UInt32.
				m_errorCode = (ConfigManagerErrorCode)(usbDeviceObject["ConfigManagerErrorCode"] != null ? (uint)(ConfigManagerErrorCode)usbDeviceObject["ConfigManagerErrorCode"] : UInt32.MaxValue);
			}

			#endregion

			#region Public Properties

			public string Name { get { return m_name; } }
			public string Manufacturer { get { return m_manufacturer; } }
			public Availability Availability { get { return m_availability; } }
			public ConfigManagerErrorCode ErrorCode { get { return m_errorCode; } }
			#endregion
		}

		#endregion

		#region Public Enumerations

		//http://msdn.microsoft.com/en-us/library/aa394353.aspx
		public enum Availability : ushort
		{
			/// <summary>
			/// Only Other is numbered explicitly and the rest count up from it, so Unknown is 2,
			/// Available is 3 and PowerWarning is 17. This type is separate from the Availability
			/// nested in Disks.
			/// </summary>
			Other = 1,
			Unknown,
			Available,
			Warning,
			Testing,
			None, //used for missing operating system
			Off,
			Offline,
			OffDuty,
			Degraded,
			NotInstalled,
			InstallError,
			PowerSave, //Unknown
			LowPower,
			Standby,
			PowerCycle,
			PowerWarning
		}

		//http://msdn.microsoft.com/library/en-us/cimwin32/hh/cimwin32/win32pnpentity.htm
		public enum ConfigManagerErrorCode : uint
		{
			Unknown = uint.MaxValue, //Not sure how the blank values are represented
			/// <summary>
			/// The members after Available count up from 0, so NotConfigured is 1, Disabled is 22
			/// and CannotLoadDriver is 31.
			/// </summary>
			Available = 0,
			NotConfigured,
			CouldNotLoadDriver,
			CorruptDriver,
			NotWorking,
			UnmanagedResources,
			BootConflict,
			CannotFilter,
			LoaderMissing,
			FirmwareError,
			CannotStart,
			Failed,
			NotEnoughResources,
			CannotVerifyResources,
			RestartRequired,
			ReenumerationError,
			CannotIdentifyResources,
			UnknownResourceType,
			ReinstallRequired,
			VxDFailure,
			RegistryCorrupt,
			SystemFailureRemoving,
			Disabled,
			SystemFailure,
			NotPresent,
			Installing,
			Configuring,
			InvalidLogConfiguration,
			NoDriver,
			DisabledFirmware,
			IrqConflict,
			CannotLoadDriver
		}

		#endregion
	}
}
