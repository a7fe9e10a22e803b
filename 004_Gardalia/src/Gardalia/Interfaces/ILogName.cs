namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface that defines an object with a logging name.
    public interface ILogName
    {
        // Summary:
        //     Gets the name of the object for logging.
        //
        // Value:
        //     The name.
        string LogName
        {
            // Read-only, so implementers return a fixed name used to tag log lines.
            get;
        }
    }
}
