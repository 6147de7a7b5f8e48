using DorlaTor.Core.Misc;

namespace DorlaTor.Core.Security
{
    /// <summary>
    /// Protects the secrets of the desktop program's settings (session token, VPN keys,
    /// password) with StringProtection; text written before its DPAPI form is read through its
    /// legacy path.
    /// </summary>
    public static class DataProtector
    {
        public static string ToProtectedString(string text)
        {
            return StringProtection.Protect(text);
        }

        public static string Unprotect(string protectedText)
        {
            return StringProtection.Unprotect(protectedText);
        }

        public static string UnprotectPassword(string protectedPassword)
        {
            return StringProtection.Unprotect(protectedPassword);
        }
    }
}
