using System;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface for a context menu item in the notification icon.
    public interface IMenuItem
    {
        // Summary:
        //     Gets or sets the text.
        //
        // Value:
        //     The text.
        string Text
        {
            // Text shown in the tray context menu.
            get;
            set;
        }

        // Summary:
        //     The event that is fired when the Item is selected
        event EventHandler OnClickCallback;

        // Summary:
        //     Gets or sets a value indicating whether this <see cref="Interfaces.IMenuItem"/>
        //     is enabled.
        //
        // Value:
        //     true if enabled; otherwise, false.
        bool Enabled
        {
            // A disabled item stays visible but cannot be selected.
            get;
            set;
        }
    }
}
