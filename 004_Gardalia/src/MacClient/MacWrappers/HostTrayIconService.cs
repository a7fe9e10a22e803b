using System;
using System.Collections.Generic;
using Gardalia.Interfaces;

namespace MacClient.MacWrappers
{
	/// <summary>
	/// Hands the tray's notifications to the native host through Facade.ShowNotification.
	/// </summary>
	public class HostTrayIconService : ITaskTrayIconService
	{
		public void ShowNotification(string msg, string title, ToolTipIcon tipIcon)
		{
			Gardalia.Mac.Facade.ShowNotification(string.IsNullOrEmpty(title) ? msg : title + ": " + msg, (int)tipIcon);
		}

		public void ShowNotification(string msg, string title, ToolTipIcon tipIcon, Action<bool> onclick)
		{
			ShowNotification(msg, title, tipIcon);
		}

		public void ShowNotification(string msg, ToolTipIcon tipIcon)
		{
			ShowNotification(msg, null, tipIcon);
		}

		public void ShowNotification(string msg, ToolTipIcon tipIcon, Action<bool> onclick)
		{
			ShowNotification(msg, null, tipIcon);
		}

		public void SetMenuItems(IEnumerable<IMenuItem> items, string text)
		{
		}
	}
}
