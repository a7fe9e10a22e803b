using System;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface to define a Notification Manager.
    public interface INotificationManager
    {
        // Summary:
        //     Shows the notification.
        //
        // Parameters:
        //   msg:
        //
        //   tipIcon:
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
        //     the handler for when the user clicks the notification, (null for none or desktop browser)
        void ShowNotification(string msg, ToolTipIcon tipIcon, Action<bool> onclick);

        // Summary:
        //     Shows the notification.
        //
        // Parameters:
        //   msg:
        //
        //   title:
        //
        //   tipIcon:
        void ShowNotification(string msg, string title, ToolTipIcon tipIcon);
        /// <summary>
        /// Title and click handler overload; a null onclick means no handler.
        /// </summary>
        void ShowNotification(string msg, string title, ToolTipIcon tipIcon, Action<bool> onclick);
    }
}
