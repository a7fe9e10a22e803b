namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface for a status display.
    public interface IStatusDisplay
    {
        // Summary:
        //     Sets the number of items in the synchronisation queue.
        //
        // Parameters:
        //   items:
        //     The items.
        void SetNumberOfSyncItems(int items);

        // Summary:
        //     Sets the number of items in the download queue.
        //
        // Parameters:
        //   items:
        //     The items.
        void SetNumberOfDownloadItems(int items);

        // Summary:
        //     Sets the number of items in the upload queue.
        //
        // Parameters:
        //   items:
        //     The items.
        void SetNumberOfUploadItems(int items);

        // Summary:
        //     Sets the current item in the synchronisation queue.
        //
        // Parameters:
        //   text:
        //     The text.
        void SetCurrentSyncItem(string text, SyncDirection direction);

        // Summary:
        //     Sets the current item in the download queue.
        //
        // Parameters:
        //   text:
        //     The text.
        void SetCurrentDownloadItem1(string text);

        // Summary:
        //     Sets the name of the current item in the upload queue.
        //
        // Parameters:
        //   text:
        //     The text.
        void SetCurrentUploadItem1(string text);

        // Summary:
        //     Sets the current item in the download queue.
        //
        // Parameters:
        //   text:
        //     The text.
        void SetCurrentDownloadItem2(string text);

        // Summary:
        //     Sets the current item in the upload queue.
        //
        // Parameters:
        //   text:
        //     The text.
        void SetCurrentUploadItem2(string text);

        // Summary:
        //     Sets the percentage of the current item in the upload queue.
        //
        // Parameters:
        //   percent:
        //     The percent.
        void SetCurrentUploadPercent1(int percent);

        // Summary:
        //     Sets the percentage of the current item in the download queue.
        //
        // Parameters:
        //   percent:
        //     The percent.
        void SetCurrentDownloadPercent1(int percent);

        // Summary:
        //     Sets the percent of the current item in the upload queue.
        //
        // Parameters:
        //   percent:
        //     The percent.
        void SetCurrentUploadPercent2(int percent);

        // Summary:
        //     Sets the percentage of the current item in the download queue.
        //
        // Parameters:
        //   percent:
        //     The percent.
        void SetCurrentDownloadPercent2(int percent);
    }
}
