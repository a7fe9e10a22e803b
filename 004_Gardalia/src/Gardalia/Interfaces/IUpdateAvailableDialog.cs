using System;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface for the update screen.
    public interface IUpdateAvailableDialog : IDialog, IDisposable
    {
        // Summary:
        //     Updates the version.
        //
        // Parameters:
        //   newVersion:
        void UpdateVersion(string newVersion, bool minimum);
    }
}
