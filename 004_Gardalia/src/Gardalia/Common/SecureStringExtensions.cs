/*
 * Converts between SecureString and plain string: one way copies into an unmanaged Unicode buffer
 * and reads it back, the other appends characters one by one.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;

namespace Gardalia.Common
{
    public static class SecureStringExtensions
    {
        public static string ToUnsecureString(this SecureString securePassword)
        {
            // A null input yields an empty string instead of throwing.
            if (securePassword == null)
                return string.Empty;

            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                // Zeroes and frees the unmanaged buffer even when reading it back throws.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

        public static SecureString ToSecureString(this string str)
        {
            SecureString ss = new SecureString();

            foreach (char c in str)
                ss.AppendChar(c);

            return ss;
        }
    }
}
