/*
 * Collects exceptions handed to this log in a locked queue and drains it from a timer callback, so
 * callers never wait on the network. For each exception, ReportException builds an XML report and
 * posts it as a form field. The report covers the entry assembly, loaded assemblies, environment,
 * operating system, frameworks, hardware, networking and installed software, followed by the
 * exception's own detail. Success and failure counts are kept with Interlocked. They are shown,
 * with the last report and failure times, through AdditionalInformation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml;
using BelleFen.SystemInformation;
using BelleFen.SystemInformation.Software;
using BelleFen.Util.Extensions;
using BelleFen.Util.Threading;
using Framework = BelleFen.SystemInformation.Framework;
using HardwareComputer = BelleFen.SystemInformation.Hardware.Computer;
using Networking = BelleFen.SystemInformation.Networking.Configuration;
using OperatingSystem = BelleFen.SystemInformation.OperatingSystem;

namespace BelleFen.Logging.Logs
{
	public class BugReport : LogBase
	{
		/// <summary>
		/// The submission endpoint is read once, when the type is initialised, from the
		/// BELLEFEN_BUGREPORT_URL environment variable, with a built-in default when the variable
		/// is unset. Changing the variable therefore takes effect only after a process restart.
		/// </summary>
		private static readonly string c_url = Environment.GetEnvironmentVariable("BELLEFEN_BUGREPORT_URL") ?? "http://bugreport.example:8075/Submit";
		/// <summary>
		/// Delay in milliseconds before the first queue drain; the same value is passed to
		/// TimerPause on every tick.
		/// </summary>
		private const int
			c_queueTickRate = 500;

		/// <summary>
		/// Running totals, changed only through Interlocked.Increment and read through
		/// Interlocked.Read, so the 64-bit values read whole from any thread, even on 32-bit
		/// platforms.
		/// </summary>
		private long
			m_submitted,
			m_failed;
		private readonly
			Timer m_timerQueue;
		/// <summary>
		/// Pending exceptions. Every access locks the queue itself, because WriteException runs on
		/// the logging caller's thread while OnQueueTick runs on a thread-pool thread.
		/// </summary>
		private readonly
			Queue<Exception> m_exceptions;
		/// <summary>
		/// UTC times of the latest successful and failed submission; null means none has happened
		/// yet and is shown as (never).
		/// </summary>
		private DateTime?
			m_lastReport = null,
			m_lastFailure = null;

		public BugReport()
		{
			// Excessive is left out here, unlike in the Debug log.
			LogLevel =
				LogLevels.Critical
				| LogLevels.Minimal
				| LogLevels.Limited
				| LogLevels.Normal
				| LogLevels.Debug;

			m_exceptions = new Queue<Exception>();
			// A period of -1 turns off periodic signalling, so this fires once after 500 ms;
			// OnQueueTick wraps its work in a TimerPause given the same rate.
			m_timerQueue = new Timer(OnQueueTick, null, c_queueTickRate, -1);
		}


		#region Metadata

		public override String Description
		{
			get { return "Submits Exception Reports to Bug Tracker"; }
		}
		public override string AdditionalInformation
		{
			get
			{
				using(var wtr = new System.IO.StringWriter())
				{
					wtr.WriteLine("Submitted: {0:#,##0}", Submitted);
					wtr.WriteLine("Failed: {0:#,##0}", Failed);
					// Times are stored in UTC and converted to local time only for display.
					wtr.WriteLine("Last Report: {0}", m_lastReport.HasValue ? m_lastReport.Value.ToLocalTime().ToString() : "(never)");
					wtr.WriteLine("Last Failure: {0}", m_lastFailure.HasValue ? m_lastFailure.Value.ToLocalTime().ToString() : "(never)");
					wtr.Write(base.AdditionalInformation);
					return wtr.ToString();
				}
			}
		}
		public override Boolean IsEnabled
		{
			get { return true; }
		}
		public override LogTypes LogType
		{
			get { return LogTypes.Exception; }
			// The log type is fixed to Exception; assigning it throws.
			set { throw new NotSupportedException(); }
		}
		public Int64 Submitted
		{
			get { return Interlocked.Read(ref m_submitted); }
		}
		public Int64 Failed
		{
			get { return Interlocked.Read(ref m_failed); }
		}

		#endregion


		#region Methods

		/// <summary>
		/// Only enqueues, so the caller returns at once; the report is built and sent later by
		/// OnQueueTick.
		/// </summary>
		protected internal override void WriteException(Exception exception)
		{
			lock (m_exceptions)
			{
				m_exceptions.Enqueue(exception);
			}
		}

		private void OnQueueTick(object state)
		{
			// The outer catch swallows everything, because an unhandled exception on a thread-pool
			// timer thread would end the process.
			using (new TimerPause(m_timerQueue, c_queueTickRate))
			{
				try
				{
					while (true)
					{
						Exception ex;
						// The lock covers only the emptiness check and one Dequeue, not
						// ReportException, so new exceptions can be queued during a slow upload.
						// The loop ends the first time the queue is found empty.
						lock (m_exceptions)
						{
							if (!m_exceptions.Any())
								break;
							ex = m_exceptions.Dequeue();
						}
						{
							try
							{
								// A false result and a thrown exception both count as failures.
								// The exception is not queued again, so a failed report is not
								// retried.
								var success = ReportException(ex);
								if (success)
								{
									m_lastReport = DateTime.UtcNow;
									Interlocked.Increment(ref m_submitted);
								}
								else
								{
									m_lastFailure = DateTime.UtcNow;
									Interlocked.Increment(ref m_failed);
								}
							}
							catch
							{
								m_lastFailure = DateTime.UtcNow;
								Interlocked.Increment(ref m_failed);
							}
						}
					}
				}
				catch
				{ }
			}
		}

		public override void Dispose()
		{
			// Stopping the timer with Change(-1, -1) before disposal prevents another drain from
			// being scheduled; exceptions still queued are not sent.
			if (m_timerQueue != null)
			{
				m_timerQueue.Change(-1, -1);
				m_timerQueue.Dispose();
			}
			base.Dispose();
		}


		/// <summary>
		/// Returns true only when the upload call returns without throwing. Any failure while
		/// building or sending falls to the outer catch and yields false, including the server's
		/// error body rethrown below.
		/// </summary>
		private Boolean ReportException(Exception ex)
		{
			try
			{
				var machine = Environment.MachineName;
				// The entry assembly's full name (name, version, culture and public key token)
				// becomes the application element's name attribute.
				var application = Assembly.GetEntryAssembly().FullName;
				using (var output = new System.IO.StringWriter())
				{
					// The report is indented and has no XML declaration; it is written into a
					// string, which is then posted as a form value.
					var writer = new XmlWriterSettings();
					writer.OmitXmlDeclaration = true;
					writer.ConformanceLevel = ConformanceLevel.Document;
					writer.Encoding = System.Text.Encoding.UTF8;
					writer.Indent = true;

					var xmlWtr = XmlWriter.Create(output, writer);
					xmlWtr.WriteStartElement("report");
					xmlWtr.WriteAttributeValue("timeStamp", DateTime.UtcNow);
					xmlWtr.WriteAttributeString("machine", Environment.MachineName);
					xmlWtr.WriteAttributeString("userDomain", Environment.UserDomainName);
					xmlWtr.WriteAttributeString("userName", Environment.UserName);
					{
						xmlWtr.WriteStartElement("application");
						xmlWtr.WriteAttributeString("name", application);
						{
							xmlWtr.WriteStartElement("assemblies");
							// Each assembly loaded in the current AppDomain becomes one assembly
							// element. The finally closes the element even when a property throws,
							// so a failure leaves an element holding only the attributes written
							// so far.
							var assemblies = AppDomain.CurrentDomain.GetAssemblies();
							foreach (var asm in assemblies)
							{
								xmlWtr.WriteStartElement("assembly");
								try
								{
									xmlWtr.WriteAttributeString("fullName", asm.FullName);
									xmlWtr.WriteAttributeValue("globalAssemblyCache", asm.GlobalAssemblyCache);
									xmlWtr.WriteAttributeString("imageRuntimeVersion", asm.ImageRuntimeVersion);
									var asmName = asm.GetName();
									xmlWtr.WriteAttributeString("name", asmName.Name);
									xmlWtr.WriteAttributeValue("version", asmName.Version);
									xmlWtr.WriteAttributeValue("versionCompatibility", asmName.VersionCompatibility);
									xmlWtr.WriteAttributeString("codeBase", asmName.CodeBase);
									xmlWtr.WriteAttributeValue("flags", asmName.Flags);
									xmlWtr.WriteAttributeValue("hashAlgorithm", asmName.HashAlgorithm);
									xmlWtr.WriteAttributeValue("processorArchitecture", asmName.ProcessorArchitecture);
								}
								catch
								{ }
								finally
								{
									xmlWtr.WriteEndElement(); // assembly
								}
							}
							xmlWtr.WriteEndElement(); // assemblies
						}
						xmlWtr.WriteEndElement(); // application
					}
					{
						xmlWtr.WriteStartElement("environment");
						{
							xmlWtr.WriteStartElement("variables");
							try
							{
								// Each environment variable becomes a variable element with its
								// value in CDATA, so characters such as < or & in values are not
								// escaped.
								var envs = Environment.GetEnvironmentVariables();
								foreach (System.Collections.DictionaryEntry d in envs)
								{
									xmlWtr.WriteStartElement("variable");
									xmlWtr.WriteAttributeString("name", (String)d.Key);
									xmlWtr.WriteCData((String)d.Value);
									xmlWtr.WriteEndElement();
								}
							}
							catch
							{ }
							xmlWtr.WriteEndElement(); // variables
						}
						{
							xmlWtr.WriteStartElement("drives");
							try
							{
								// Logical drive roots are listed first, then one specialPath per
								// Environment.SpecialFolder value, with the folder path this
								// machine resolves for it.
								var drives = Environment.GetLogicalDrives();
								foreach (var d in drives)
									xmlWtr.WriteElementString("drive", d);
								xmlWtr.WriteEndElement(); // drives
								xmlWtr.WriteStartElement("specialPaths");
								var sfs = (Environment.SpecialFolder[])Enum.GetValues(typeof(Environment.SpecialFolder));
								foreach (var sf in sfs)
								{
									xmlWtr.WriteStartElement("specialPath");
									xmlWtr.WriteAttributeValue("name", sf);
									String path = Environment.GetFolderPath(sf);
									xmlWtr.WriteCData(path);
									xmlWtr.WriteEndElement();
								}
							}
							catch
							{ }
							xmlWtr.WriteEndElement(); // specialPaths
						}
						xmlWtr.WriteEndElement(); // environment
					}
					{
						xmlWtr.WriteStartElement("systemInformation");
						{
							xmlWtr.WriteStartElement("operatingSystem");
							try
							{
								// Uptime and InstallDate are written only when they have a value,
								// so a reader must expect those attributes to be absent.
								if(OperatingSystem.Uptime.HasValue)
									xmlWtr.WriteAttributeValue("upTime", OperatingSystem.Uptime);
								xmlWtr.WriteAttributeValue("platformID", OperatingSystem.PlatformID);
								xmlWtr.WriteAttributeValue("platformArchitecture", OperatingSystem.PlatformArchitecture);
								xmlWtr.WriteAttributeString("fullName", OperatingSystem.FullName);
								xmlWtr.WriteAttributeString("name", OperatingSystem.Name);
								xmlWtr.WriteAttributeString("edition", OperatingSystem.Edition);
								xmlWtr.WriteAttributeString("servicePack", OperatingSystem.ServicePack);
								xmlWtr.WriteAttributeString("versionString", OperatingSystem.VersionString);
								xmlWtr.WriteAttributeString("architecture", OperatingSystem.Architecture);
								if(OperatingSystem.InstallDate != null)
									xmlWtr.WriteAttributeValue("installDate", OperatingSystem.InstallDate);
								xmlWtr.WriteAttributeValue("isElevationEnabled", OperatingSystem.IsElevationEnabled);
								xmlWtr.WriteAttributeValue("isGenuine", OperatingSystem.IsGenuine);
								xmlWtr.WriteAttributeValue("isServerPlatform", OperatingSystem.IsServerPlatform);
								xmlWtr.WriteAttributeValue("isUnix", OperatingSystem.IsUnix);
								xmlWtr.WriteAttributeValue("isVistaOrNewer", OperatingSystem.IsVistaOrNewer);
							}
							catch
							{ }
							xmlWtr.WriteEndElement(); // operatingSystem
						}
						{
							xmlWtr.WriteStartElement("frameworks");
							try
							{
								// Each entry of Framework.Installations becomes one framework
								// element with its ID, type, name, runtime, service pack and
								// version.
								var frameworks = Framework.Installations;
								foreach (var f in frameworks)
								{
									xmlWtr.WriteStartElement("framework");
									xmlWtr.WriteAttributeValue("id", f.FrameworkID);
									xmlWtr.WriteAttributeValue("type", f.FrameworkType);
									xmlWtr.WriteAttributeString("name", f.Name);
									xmlWtr.WriteAttributeValue("runtime", f.Runtime);
									xmlWtr.WriteAttributeValue("servicePack", f.ServicePack);
									xmlWtr.WriteAttributeValue("version", f.Version);
									xmlWtr.WriteEndElement();
								}
							}
							catch
							{ }
							xmlWtr.WriteEndElement(); // frameworks
						}
						{
							// hardware and computer are opened before the try and closed after it,
							// so a failing property only leaves the computer element with fewer
							// attributes.
							xmlWtr.WriteStartElement("hardware");
							xmlWtr.WriteStartElement("computer");
							try
							{
								xmlWtr.WriteAttributeString("hostName", HardwareComputer.HostName);
								xmlWtr.WriteAttributeString("manufacturer", HardwareComputer.Manufacturer);
								xmlWtr.WriteAttributeString("model", HardwareComputer.Model);
								xmlWtr.WriteAttributeString("serialNumber", HardwareComputer.SerialNumber);
								xmlWtr.WriteAttributeString("serviceTag", HardwareComputer.ServiceTag);
								xmlWtr.WriteAttributeString("expressCode", HardwareComputer.ExpressCode);
								xmlWtr.WriteAttributeString("uniqueId", HardwareComputer.UniqueId);
							}
							catch
							{ }
							xmlWtr.WriteEndElement(); // computer
							xmlWtr.WriteEndElement(); // hardware
						}
						{
							xmlWtr.WriteStartElement("networking");
							try
							{
								xmlWtr.WriteAttributeString("hostName", Networking.HostName);
								xmlWtr.WriteAttributeValue("isNetworkAvailable", Networking.IsNetworkAvailable);
								// Each interface gets its scalar attributes, then child lists of
								// addresses, DHCP, DNS and WINS servers and gateways. ScopeId and
								// the IPv6 flags are read only for InterNetworkV6 addresses,
								// because IPAddress.ScopeId throws for IPv4 addresses.
								var intrfcs = Networking.Interfaces;
								foreach (var i in intrfcs)
								{
									xmlWtr.WriteStartElement("interface");
									xmlWtr.WriteAttributeString("id", i.Id);
									xmlWtr.WriteAttributeString("name", i.Name);
									xmlWtr.WriteAttributeString("description", i.Description);
									xmlWtr.WriteAttributeValue("type", i.Type);
									xmlWtr.WriteAttributeString("physicalAddress", i.PhysicalAddress);
									xmlWtr.WriteAttributeValue("speed", i.Speed);
									xmlWtr.WriteAttributeValue("status", i.Status);
									xmlWtr.WriteAttributeValue("supportsIPv6", i.SupportsIPv6);
									xmlWtr.WriteAttributeValue("supportsMulticast", i.SupportsMulticast);
									xmlWtr.WriteAttributeValue("supportsDynamicDns", i.SupportsDynamicDNS);
									xmlWtr.WriteAttributeValue("isAvailable", i.IsAvailable);
									xmlWtr.WriteAttributeString("dnsSuffix", i.DnsSuffix);
									{
										xmlWtr.WriteStartElement("addresses");
										foreach (var ip in i.Addresses)
										{
											xmlWtr.WriteStartElement("address");
											xmlWtr.WriteAttributeValue("ipAddress", ip.IPAddress);
											xmlWtr.WriteAttributeValue("addressFamily", ip.IPAddress.AddressFamily);
											if (ip.IPAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
											{
												xmlWtr.WriteAttributeValue("scopeId", ip.IPAddress.ScopeId);
												xmlWtr.WriteAttributeValue("isIPv6LinkLocal", ip.IPAddress.IsIPv6LinkLocal);
												xmlWtr.WriteAttributeValue("isIPv6Multicast", ip.IPAddress.IsIPv6Multicast);
												xmlWtr.WriteAttributeValue("isIPv6SiteLocal", ip.IPAddress.IsIPv6SiteLocal);
											}
											xmlWtr.WriteEndElement(); // address
										}
										xmlWtr.WriteEndElement(); // addresses
									}
									{
										xmlWtr.WriteStartElement("dhcpServers");
										foreach (var ip in i.DhcpServers)
											xmlWtr.WriteElementString("dhcpServer", ip.ToString());
										xmlWtr.WriteEndElement(); // dhcpServers
									}
									{
										xmlWtr.WriteStartElement("dnsServers");
										foreach (var ip in i.DnsServers)
											xmlWtr.WriteElementString("dnsServer", ip.ToString());
										xmlWtr.WriteEndElement(); // dnsServers
									}
									{
										xmlWtr.WriteStartElement("winsServers");
										foreach (var ip in i.WinsServers)
											xmlWtr.WriteElementString("winsServer", ip.ToString());
										xmlWtr.WriteEndElement(); // winsServers
									}
									{
										xmlWtr.WriteStartElement("gateways");
										foreach (var ip in i.Gateways)
											xmlWtr.WriteElementString("gateway", ip.ToString());
										xmlWtr.WriteEndElement(); // gateways
									}
									xmlWtr.WriteEndElement(); // interface
								}
							}
							catch
							{ }
							xmlWtr.WriteEndElement(); // networking
						}
						{
							xmlWtr.WriteStartElement("software");
							try
							{
								// Installed.Software yields one installation element per entry;
								// installDate is omitted when it is null.
								var installations = Installed.Software;
								foreach (var inst in installations)
								{
									xmlWtr.WriteStartElement("installation");
									xmlWtr.WriteAttributeString("displayName", inst.DisplayName);
									xmlWtr.WriteAttributeString("displayVersion", inst.DisplayVersion);
									if (inst.InstallDate != null)
										xmlWtr.WriteAttributeValue("installDate", inst.InstallDate);
									xmlWtr.WriteAttributeString("publisher", inst.Publisher);
									xmlWtr.WriteAttributeValue("version", inst.Version);
									xmlWtr.WriteAttributeValue("isWindowsInstaller", inst.IsWindowsInstaller);
									xmlWtr.WriteAttributeValue("canUninstall", inst.CanUninstall);
									xmlWtr.WriteAttributeValue("canUninstallSilently", inst.CanUninstallSilently);
									xmlWtr.WriteAttributeString("comments", inst.Comments);
									xmlWtr.WriteEndElement();
								}
							}
							catch
							{ }
							xmlWtr.WriteEndElement(); // software
						}
						xmlWtr.WriteEndElement(); // systemInformation
					}
					// The exception's own detail is written last, after systemInformation, as the
					// final child of report.
					ex.WriteDetail(xmlWtr);
					xmlWtr.WriteEndElement(); // report
					xmlWtr.Flush();
					// Flush and Close complete the document before output.ToString reads it, so no
					// buffered text is missing from the posted report.
					xmlWtr.Close();

					var xml = output.ToString();
					try
					{
						using (var webClient = new WebClient())
						{
							// The whole document goes out as one form field, xmlReport.
							// UploadValues posts it URL-encoded, so the receiver must decode that
							// field to get the XML.
							var postData = new NameValueCollection { { "xmlReport", xml } };
							webClient.UploadValues(c_url, "POST", postData); // Submit the Message
						}
						return true;
					}
					catch (WebException exception)
					{

						// On an HTTP error, the server's response body is read and thrown again as
						// the message of a new Exception. The outer catch swallows it, so the text
						// is not kept and the method returns false.
						using (var stream = new System.IO.StreamReader(exception.Response.GetResponseStream()))
						{
							String issue = stream.ReadToEnd();
							throw new Exception(issue);
						}
					}
				}
			}
			catch
			{ }
			return false;
		}

		#endregion
	}
}
