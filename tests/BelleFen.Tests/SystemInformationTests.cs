using System;
using System.IO;
using System.Linq;
using System.Net;
using BelleFen.SystemInformation;
using BelleFen.SystemInformation.Hardware;
using BelleFen.SystemInformation.Networking;
using BelleFen.SystemInformation.Software;
using Xunit;
using OperatingSystem = BelleFen.SystemInformation.OperatingSystem;
using PlatformID = BelleFen.SystemInformation.PlatformID;

namespace BelleFen.Tests
{
	public class SystemInformationTests
	{
		[Fact]
		public void ReportsThisMachine()
		{
			Assert.Equal(PlatformID.Unix, OperatingSystem.PlatformID);
			var release = File.ReadAllLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME=")).Substring(12).Trim('"');
			Assert.Equal(release, OperatingSystem.FullName);
			Assert.Equal(Environment.OSVersion.Version, OperatingSystem.Version);
			Assert.True(OperatingSystem.Uptime > TimeSpan.Zero);

			var loopback = Configuration.Interfaces.Single(i => i.Type == InterfaceType.Loopback);
			Assert.Contains(loopback.Addresses, a => a.IPAddress.Equals(IPAddress.Loopback));
			Assert.Equal(InterfaceStatus.Up, loopback.Status);

			// The Windows-only parts keep to their guards here.
			Assert.Null(Computer.Manufacturer);
			Assert.Empty(Protection.Software);
			Assert.Equal(FrameworkRuntime.Net_4_0, Framework.Current.Runtime);
		}
	}
}
