namespace BelleFen.Authenticator
{
    public enum LoginAction
    {
        /// <summary>
        /// Close is 0, so a default value of this enum means Close.
        /// </summary>
        Login = 1,
        Close = 0,
        Ok = Login,
        Cancel = Close
    }
}
