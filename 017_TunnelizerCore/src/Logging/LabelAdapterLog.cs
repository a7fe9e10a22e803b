/*
 * Shows only the latest message in a label, each call replacing the text; errors append the
 * exception message after a dash.
 */
using System;
using Tunnelizer.Core.ControlAdapters;

namespace Tunnelizer.Core.Logging
{
	public class LabelAdapterLog : ILog
	{
		private LabelAdapter label;

		public LabelAdapterLog(LabelAdapter label)
		{
			this.label = label;
		}

		public void Info(string format, params object[] args)
		{
			label.Text = string.Format(format, args);
		}

		public void Error(Exception exception, string format, params object[] args)
		{
			var message = string.Format(format, args);
			// For the message "Login failed" this shows "Login failed - " followed by the
			// exception text.
			Info("{0} - {1}", message, exception.Message);
		}
	}
}
