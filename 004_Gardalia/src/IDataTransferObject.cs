using System;

//Represents a file transfer.
public interface IDataTransferObject : IEquatable<IDataTransferObject>
{
    /// <summary>
    /// Every event passes the transfer itself as its sender.
    /// </summary>
    event TransferStartedDelegate TransferStarted;
    event ProgressChangedDelegate ProgressChanged;
    event TransferFinishedDelegate TransferFinished;

    //Total bytes that will be transferred.
    long TotalSize { get; }

    //Current speed of transfer.
    long CurrentBps { get; }
    
    //Current position of transfer.
    long CurrentPosition { get; }

    //Percentage complete.
    int PercentComplete { get; }

    //Size of the object.
    long Size { get; }

    /// <summary>
    /// True if the transfer has been aborted. Equivalent to HardAborted || SoftAborted
    /// </summary>
    bool Aborted { get; }
    
    /// <summary>
    /// True if the transfer has been hard aborted - it probably can't be started again.
    /// </summary>
    bool HardAborted { get; }
    
    /// <summary>
    /// True if the transfer has been soft aborted - it can probably be started again.
    /// </summary>
    bool SoftAborted { get; }

    //True if the transfer has started and not finished.
    bool InProcess { get; }

    //Identifies the item the transfer is for.
    string UniqueIdentifier { get; }

    //Path to the transfer.
    string Path { get; }

    //Set false every time this transfer is attempted. Use to determine of this is the first time its started.
    bool IsPartialTransfer { get; }

    //Resets the abort flag.
    void ResetAbortFlag();

    //Hard abort the process
    void HardAbort( bool wait, bool fromFilesystem );
    /// <summary>
    /// An overload of HardAbort that takes no wait argument.
    /// </summary>
    void HardAbort( bool fromFilesystem );

    //Soft abort the process
    void SoftAbort( bool priorityTransfer );

    //Fails a transfer with a given reason.
    void Fail( TransferFailedReason reason );

    //Sets the maxbps of the stream.
    void UpdateStream( long maxbps );
}

/// <summary>
/// Raised when a transfer begins.
/// </summary>
public delegate void TransferStartedDelegate( IDataTransferObject sender );
public delegate void ProgressChangedDelegate( IDataTransferObject sender );
/// <summary>
/// The reason says why the transfer stopped when didcomplete is false.
/// </summary>
public delegate void TransferFinishedDelegate( IDataTransferObject sender, bool didcomplete, TransferFailedReason reason );
