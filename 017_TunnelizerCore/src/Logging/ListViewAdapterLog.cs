/*
 * Appends each message as a new list item and scrolls to it so the newest line stays visible.
 */
using System;
using Tunnelizer.Core.ControlAdapters;

namespace Tunnelizer.Core.Logging
{
	public class ListViewAdapterLog : ILog
	{
		private readonly ListViewAdapter listView;

		public ListViewAdapterLog(ListViewAdapter listView)
		{
			this.listView = listView;
		}

		public void Info(string format, params object[] args)
		{
			listView.AddItem(string.Format(format, args));
			listView.ScrollToBottom();
		}

		public void Error(Exception exception, string format, params object[] args)
		{
			// Prefixes "ERROR: " and appends the exception message after a dash, using an empty
			// string when the exception is null.
			listView.AddItem(string.Format("ERROR: {0} - {1}", string.Format(format, args), exception != null ? exception.Message : string.Empty));
			listView.ScrollToBottom();
		}
	}
}
