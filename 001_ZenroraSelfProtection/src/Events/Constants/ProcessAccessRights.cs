/*
 * Access-right bits that combine by OR into a process access mask and are tested with bitwise AND.
 * PROCESS_ALL_ACCESS, 0x001FFFFF, sets all of the low 21 bits, so it includes every other constant
 * listed here.
 */
namespace Zenrora.SelfProtection.Events.Constants
{
    /// <summary>
    /// Windows process access right constants supplied by the kernel-mode driver.
    /// </summary>
    public static class ProcessAccessRights
    {
        public const uint PROCESS_TERMINATE = 0x00000001;
        public const uint PROCESS_CREATE_THREAD = 0x00000002;
        public const uint PROCESS_VM_OPERATION = 0x00000008;
        public const uint PROCESS_VM_READ = 0x00000010;
        public const uint PROCESS_VM_WRITE = 0x00000020;
        public const uint PROCESS_DUP_HANDLE = 0x00000040;
        public const uint PROCESS_CREATE_PROCESS = 0x00000080;
        public const uint PROCESS_SET_QUOTA = 0x00000100;
        public const uint PROCESS_SET_INFORMATION = 0x00000200;
        public const uint PROCESS_QUERY_INFORMATION = 0x00000400;
        public const uint PROCESS_SUSPEND_RESUME = 0x00000800;
        public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;
        public const uint PROCESS_SET_LIMITED_INFORMATION = 0x00002000;
        public const uint PROCESS_ALL_ACCESS = 0x001FFFFF;
    }
}
