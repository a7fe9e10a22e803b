using Gardalia.Delegates;
using System;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface for a Mini status dialog.
    public interface IMiniStatusDialog : IDialog, IDisposable
    {
        // Summary:
        //     Occurs when [get summary stats].
        event GetSummaryStatsDelegate GetSummaryStats;

        // 
        // Summary:
        //     Occurs when [get scan details].
        event GetScanDetailsDelegate GetScanDetails;

        //
        // Summary:
        //     Occurs when [show status].
        event Action ShowStatus;

        //
        // Summary:
        //     Occurs when [open upgrade URL].
        event Action OpenUpgradeUrl;

        //
        // Summary:
        //     Occurs when [manage backups].
        event Action ManageBackups;

        //
        // Summary:
        //     Occurs when [scan now].
        event EventHandler ScanNow;
    }
}
