using System;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface for the Integrity check dialog.
    public interface IIntegrityCheckDialog : IDialog, IDisposable
    {
        // Summary:
        //     Shows the account error.
        void ShowAccountError();

        //
        // Summary:
        //     Updates the progress.
        //
        // Parameters:
        //   percent:
        void UpdateProgress(int percent);

        //
        // Summary:
        //     Updates the status.
        //
        // Parameters:
        //   status:
        void UpdateStatus(string status);

        //
        // Summary:
        //     Sets the unknown progress.
        //
        // Parameters:
        //   enable:
        void SetUnknownProgress(bool enable);

        //
        // Summary:
        //     Sets the integritycheck progress to 100%, and sets success state.
        //
        // Parameters:
        //   success:
        void SetComplete(bool success);

        // Summary:
        //     Shows the communication error.
        void ShowConnectionError();

        
        /// <summary>
        /// Shows a general error that is neither an account nor a connection error.
        /// </summary>
        void ShowError();

        // Summary:
        //     Forces the dialog to close.
        void ForceClose();

        // Summary:
        //     Gets a value indicating whether [error shown].
        //
        // Value:
        //     true if [error shown]; otherwise, false.
        bool ErrorShown
        {
            // Set once an error has been shown, so callers can tell failure from normal
            // completion.
            get;
        }

        // Summary:
        //     Gets a value indicating whether this Integrity should Retry
        //
        // Value:
        //     true if retry; otherwise, false.
        bool Retry { get; }

        // Summary:
        //     Gets the wait event to allow synching with the main thread.
        //
        // Value:
        //     The wait event.
        IWaitObject WaitEvent
        {
            // Lets a worker thread block until the dialog has acted on the main thread.
            get;
        }
    }
}
