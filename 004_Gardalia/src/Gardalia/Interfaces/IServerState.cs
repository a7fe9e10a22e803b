namespace Gardalia.Interfaces
{
    // Summary:
    //     Interface to contain server communication state properties.
    public interface IServerState
    {
        // Summary:
        //     Gets a value indicating whether this server in a secure state.
        //
        // Value:
        //     true secure; otherwise, false.
        bool IsSecure
        {
            // True when the server link is secure.
            get;
        }

        // Summary:
        //     Validates the users version against minimum deployment
        //
        // Returns:
        //     if the users version is below minimum
        bool ValidateVersion(long minimumWindowsVersion, long minimumMacVersion);
    }
}
