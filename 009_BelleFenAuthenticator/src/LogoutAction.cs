namespace BelleFen.Authenticator
{
    public enum LogoutAction
    {
        /// <summary>
        /// Close is 0, so a default value of this enum means Close.
        /// </summary>
        GoToServer = 6,
        MessageOfTheDay = 5,
        ChangePassword = 4,
        PrinterScript = 3,
        LoginScript = 2,
        Logout = 1,
        Close = 0,
        LogOff = Logout
    }
}
