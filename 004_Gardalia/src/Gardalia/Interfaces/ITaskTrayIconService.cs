using System;
using System.Collections.Generic;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Service interface to display information and to interact with user on the
    //     tasktray icon.
    public interface ITaskTrayIconService
    {
        // Summary:
       //     Shows the notification with null onclickhandler.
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
        //     The message.
        //
        //   title:
        //     The title.
        //
        //   tipIcon:
        //     The tip icon.
        //
        //   onclick:
        //     The onclick.
        void ShowNotification(string msg, string title, ToolTipIcon tipIcon, Action<bool> onclick);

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
        //     Sets the menu items.
        //
        // Parameters:
        //   items:
        //     The collection of IMenuItem
        //
        //   text:
        //     The Text label for the menu entry.
        void SetMenuItems(IEnumerable<IMenuItem> items, string text);
    }
}
