/*
 * Writes exception details as Error entries to the Windows Application event log, under a source
 * named after the entry assembly's simple name. The constructor registers that source when it is
 * missing. It disables the log if the check or the registration throws, as registration can
 * without administrative rights.
 */
using System;
using System.IO;
using System.Reflection;
using BelleFen.Util.Extensions;
using OperatingSystem = BelleFen.SystemInformation.OperatingSystem;
using PlatformID = BelleFen.SystemInformation.PlatformID;

namespace BelleFen.Logging.Logs
{
	public class EventLog : LogBase
	{
		private readonly
			Boolean
			m_isEnabled = OperatingSystem.PlatformID == PlatformID.Win32NT;
		private readonly
			String
			m_log = "Application",
			m_source = Assembly.GetEntryAssembly().GetName().Name;


		public EventLog()
		{
			if (m_isEnabled)
			{
				try
				{
					if (!System.Diagnostics.EventLog.SourceExists(m_source))
						System.Diagnostics.EventLog.CreateEventSource(m_source, m_log);
				}
				catch
				{
					// No Event Log Integration
					m_isEnabled = false;
				}
			}
			LogLevel =
				LogLevels.Critical
				| LogLevels.Minimal
				| LogLevels.Limited
				| LogLevels.Normal
				| LogLevels.Debug;
		}


		#region Metadata

		public override String Description
		{
			get { return "Writes Exceptions to Application Event Log"; }
		}
		public override String AdditionalInformation
		{
			get
			{
				using (var wtr = new StringWriter())
				{
					wtr.WriteLine("Log: {0}", m_log);
					wtr.WriteLine("Event Source: {0}", m_source);
					wtr.Write(base.AdditionalInformation);
					return wtr.ToString();
				}

			}
		}
		public override Boolean IsEnabled
		{
			get { return m_isEnabled; }
		}

		#endregion


		#region Methods

		protected internal override void WriteException(Exception exception)
		{
			// The source is checked again on every write, and the exception is silently dropped if
			// the source is missing. The entry text is whatever WriteDetail writes into the
			// StringWriter.
			if (System.Diagnostics.EventLog.SourceExists(m_source))
			{
				using (var wtr = new StringWriter())
				{
					exception.WriteDetail(wtr);
					
					var message = wtr.ToString();

					System.Diagnostics.EventLog.WriteEntry(m_source, message, System.Diagnostics.EventLogEntryType.Error);
				}
			}
		}
			
		#endregion
	}
}
