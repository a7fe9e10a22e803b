/*
 * Outcome codes for authentication calls. Servers casts the integer returned by
 * Mpr.WNetAddConnection2 and WNetCancelConnection2 straight to this enum, so a returned code with
 * no listed member becomes an unnamed value.
 */
namespace BelleFen.Authenticator.Authentication
{
    internal enum AuthenticationResult
    {
        Success = 0,
        AccessDenied = 5,
        AlreadyAssigned = 85,
        BadDeviceType = 66,
        BadDevice = 1200,
        BadNetworkName = 67,
        BadProfile = 1206,
        BadProvider = 1204,
        DeviceInUse = 2404,
        DeviceBusy = 170,
        Cancelled = 1223,
        NoNetwork = 1222,
        NoConnection = 8,
        CannotOpenProfile = 1205,
        DeviceAlreadyRemembered = 1202,
        ExtendedError = 1208,
        InvalidPassword = 86,
        NoNetworkOrBadPath = 1203,
        NoDisconnect = 9,
        NotConnected = 2250,
        OpenFiles = 2401,
        AlreadyConnected = 1219
    }
}
