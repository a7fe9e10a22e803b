/*
 * Counts each line as written without producing any output, and reports itself enabled only on
 * Windows NT platforms.
 */
using System;
using OperatingSystem = BelleFen.SystemInformation.OperatingSystem;
using PlatformID = BelleFen.SystemInformation.PlatformID;

namespace BelleFen.Logging.Logs
{
	public class Debug : LogBase
	{
		private readonly
			Boolean
			m_isEnabled = OperatingSystem.PlatformID == PlatformID.Win32NT;


		public Debug()
		{
			// Unlike the other logs, this one also accepts the Excessive level.
			LogLevel =
				LogLevels.Critical
				| LogLevels.Minimal
				| LogLevels.Limited
				| LogLevels.Normal
				| LogLevels.Debug
				| LogLevels.Excessive;
		}


		#region Metadata

		public override String Description
		{
			get { return "Writes Lines to Debug Output"; }
		}
		public override Boolean IsEnabled
		{
			get { return m_isEnabled; }
		}

		#endregion


		#region Methods

		protected internal override void WriteLine(LogItemLine logItem)
		{
			IncrementLinesWritten(1);
		}

		#endregion
	}
}
