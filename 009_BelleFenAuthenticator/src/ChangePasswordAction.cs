/*
 * Change-password prompt outcomes; Cancel shares Close's value 0.
 */
namespace BelleFen.Authenticator
{
    public enum ChangePasswordAction
    {
        ChangePassword = 1,
        Close = 0,
        Cancel = Close
    }
}
