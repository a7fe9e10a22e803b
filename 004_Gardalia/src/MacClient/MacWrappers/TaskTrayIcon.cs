/*
 * Adapts the tray icon and notification interfaces onto an injected tray service. Every
 * ShowNotification overload passes its arguments on unchanged, including the optional onclick
 * callback.
 */
using System;
using LanveVan;
using Gardalia.UIService;
using Gardalia.LogService;
using Gardalia.KeyManager;
using Gardalia.PollManager;
using Gardalia.Interfaces;
using LanveVan.UI;
using MacClient.ErrorParsing;
using Gardalia.UIService.Utils;
using Gardalia.Utils;
using Gardalia.UIService.Events;

namespace MacClient.MacWrappers
{
	public class TaskTrayIcon : ITaskTrayIcon, INotificationManager
	{
		public event Gardalia.Delegates.GetGeneralSyncState OnGetGeneralSyncState;

        /// <summary>
        /// Set once in the constructor and used by each notification overload; a null service would
        /// make every call throw.
        /// </summary>
        private readonly ITaskTrayIconService _trayService;

        //////////////////////////////////////////////////////////////////////
        public TaskTrayIcon(ITaskTrayIconService trayIconService)
		{
			_trayService = trayIconService;
		}

		/// <summary>
		/// Start and Stop are empty, so calling them in any order has no effect on notifications.
		/// </summary>
		public void Start()
		{
		}

		public void Stop()
		{
		}
	
		public void ShowNotification(string msg, ToolTipIcon tipIcon)
		{
            _trayService.ShowNotification(msg, tipIcon);
		}


		public void ShowNotification(string msg, ToolTipIcon tipIcon, Action<bool> onclick)
		{
            _trayService.ShowNotification(msg, tipIcon, onclick);
		}

        public void ShowNotification(string msg, string title, ToolTipIcon tipIcon)
        {
            _trayService.ShowNotification(msg, title, tipIcon);
        }

        public void ShowNotification(string msg, string title, ToolTipIcon tipIcon, Action<bool> onclick)
        {
            _trayService.ShowNotification(msg, title, tipIcon, onclick);
        }
    }
}
