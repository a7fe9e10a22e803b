namespace Gardalia.Interfaces
{
    //
    // Summary:
    //     PreSync Main dialog for the client interface.
    public interface IPreSyncPanel
    {
        //
        // Summary:
        //     Sets the total number of items to be updated.
        //
        // Parameters:
        //   total:
        void SetTotal(int total);

        //
        // Summary:
        //     Informs the progress dialog that one item has been completed in its iteration
        //
        //
        // Parameters:
        //   remaining:
        void CompleteItem(int remaining);

        // Summary:
        //     Updates the enumeration position.
        //
        // Parameters:
        //   processed:
        void UpdatePosition(int processed);

        //
        // Summary:
        //     Informs the dialog that the process is complete and it can autoclose
        void Finished();

        //
        // Summary:
        //     Setup's the dialog for a failure layout.
        //
        //
        // Returns:
        //     the answer - whether the user wants to retry the presync failures after rebooting the app
        bool RetryFailure();
    }
}
