using Gardalia.Delegates;
using System;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface to implement a task tray icon.
    public interface ITaskTrayIcon
    {
        // Summary:
        //     Occurs when [on get general synchronisation state].
        event GetGeneralSyncState OnGetGeneralSyncState;

        // Summary:
        //     Shows the notification without click handler
        //
        // Parameters:
        //   msg:
        //     The message.
        //
        //   title:
        //     The title.
        //
        //   tipIcon:
        //     The tip icon.
        void ShowNotification(string msg, string title, ToolTipIcon tipIcon);

        // Summary:
        //     Shows the notification.
        //
        // Parameters:
        //   msg:
        //     The MSG.
        //
        //   tipIcon:
        //     The TIP icon.
        void ShowNotification(string msg, ToolTipIcon tipIcon);

        // Summary:
        //     Shows a notification if the program is not in the foreground
        //
        // Parameters:
        //   msg:
        //
        //   tipIcon:
        //
        //   onclick:
        //     the handler for when the user clicks the notification, (null for none or desktop
        //     browser)
        void ShowNotification(string msg, ToolTipIcon tipIcon, Action<bool> onclick);

        // Summary:
        //     Shows a notification if the program is not in the foreground
        //
        // Parameters:
        //   msg:
        //
        //   title:
        //
        //   tipIcon:
        //
        //   onclick:
        void ShowNotification(string msg, string title, ToolTipIcon tipIcon, Action<bool> onclick);

        // Summary:
        //     Starts the task tray icon and associated internals.
        void Start();

        // Summary:
        //     Stops the task tray icon.
        void Stop();
    }
}
