using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DorlaTor.Core.Extensions
{
    /// <summary>The account a process runs under (its token's user), Windows only.</summary>
    public static class Win32ProcessExtensions
    {
        private const uint TOKEN_QUERY = 0x0008;

        /// <summary>S-1-0-0: stands for "no user" where a SID is expected.</summary>
        public static SecurityIdentifier NullSid => nullSid ??= new SecurityIdentifier(WellKnownSidType.NullSid, null);

        private static SecurityIdentifier nullSid;

        /// <summary>The user of the process's token, or NullSid when it cannot be read.</summary>
        public static SecurityIdentifier OwnerSid(this Process process)
        {
            IntPtr token = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(process.Handle, TOKEN_QUERY, out token))
                {
                    return NullSid;
                }
                using var identity = new WindowsIdentity(token);
                return identity.User ?? NullSid;
            }
            catch (Exception)
            {
                return NullSid;
            }
            finally
            {
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
            }
        }

        public static string OwnerSidStr(this Process process)
        {
            return OwnerSid(process).Value;
        }

        public static bool IsNullSid(SecurityIdentifier sid)
        {
            return sid == null || sid == NullSid;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
