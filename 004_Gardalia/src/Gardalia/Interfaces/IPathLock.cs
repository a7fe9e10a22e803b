using System;

namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface to define a lock directive.
    public interface IPathLock : IDisposable
    {
        // Summary:
        //     Begin the lock.
        void Begin();

        // Summary:
        //     Ends the lock.
        //
        // Returns:
        //     True if the Path may be accessed for this operation; false if the operation
        //     was interrupted.
        bool End();

        // Summary:
        //     The path is locked?
        bool IsActive { get; }

        // Summary:
        //     Gets the path.
        //
        // Value:
        //     The path.
        string Path { get; }

        // Summary:
        //     Awaits an interrupt.
        //
        // Returns:
        //     Whether an interrupt occurred within the given timeout.
        bool WaitUntilInterrupted(int millisecondTimeout);

        //
        // Summary:
        //     Interrupts whatever thread has ownership of the lock.
        void Interrupt();

        // Summary:
        //     Whether the lock has been Interrupted.
        bool IsInterrupted { get; }
    }
}
