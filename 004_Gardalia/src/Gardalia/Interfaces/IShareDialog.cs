using Gardalia.Delegates;
using System;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface for the share business dialog
    public interface IShareDialog : IDialog, IDisposable
    {
        // Summary:
        //     Delegate to retrieve the current business share information for multiple
        //     files
        event GetBusinessShareDetailsDelegate GetBusinessShareDetails;

        //
        // Summary:
        //     Delegate to retrieve the address book entries
        event GetAddressBookEntries GetAddressBook;

        //
        // Summary:
        //     Delegate to create a new business share.
        event CreateBusinessShareDelegate CreateBusinessShare;

        //
        // Summary:
        //     Delegate to share multiple files
        event ShareFilesEvent ShareFile;

        //
        // Summary:
        //     Delegate to retrieve existing share information
        event GetExistingShareInfoEvent GetExistingShareInfo;
    }
}
