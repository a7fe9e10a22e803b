using System;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface for the manage backups dialog.
    public interface IManageBackupsDialog : IDialog, IDisposable
    {
        // Summary:
        //     Sets the new paths to display as included paths.
        //
        // Parameters:
        //   paths:
        void IncludeNewPaths(string[] paths);
    }
}
