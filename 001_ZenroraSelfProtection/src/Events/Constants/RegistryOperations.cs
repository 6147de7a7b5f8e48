/*
 * Each constant is a distinct power of two, so values can be combined and tested with bitwise AND.
 * Example: 0x18 carries SET_VALUE (0x8) and DELETE_VALUE (0x10).
 */
namespace Zenrora.SelfProtection.Events.Constants
{
    /// <summary>
    /// Registry operation type constants supplied by the kernel-mode driver.
    /// </summary>
    public static class RegistryOperations
    {
        public const uint CREATE_KEY = 0x00000001;
        public const uint DELETE_KEY = 0x00000002;
        public const uint RENAME_KEY = 0x00000004;
        public const uint SET_VALUE = 0x00000008;
        public const uint DELETE_VALUE = 0x00000010;
        public const uint SET_INFORMATION = 0x00000020;
        public const uint SET_KEY_SECURITY = 0x00000040;
        public const uint LOAD_KEY = 0x00000080;
        public const uint UNLOAD_KEY = 0x00000100;
        public const uint RESTORE_KEY = 0x00000200;
        public const uint REPLACE_KEY = 0x00000400;
        public const uint OPEN_KEY = 0x00000800;
    }
}
