using System;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface to define a runnable object.
    public interface IRunnable
    {
        // Summary:
        //     Occurs when [on complete].
        event Action<bool> OnComplete;

        // Summary:
        //     Starts running the Runnable instance.
        void Start();

        // Summary:
        //     Stops the Runnable instance.
        void Stop();

        // Summary:
        //     Gets a value indicating whether this Runnable instance is running.
        //
        // Value:
        //     true if running; otherwise, false.
        bool Running
        {
            // Set between Start and Stop; OnComplete reports the outcome.
            get;
        }
    }
}
