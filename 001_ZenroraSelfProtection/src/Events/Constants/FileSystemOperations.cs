namespace Zenrora.SelfProtection.Events.Constants
{
    /// <summary>
    /// File system operation type constants supplied by the kernel-mode driver.
    /// </summary>
    public static class FileSystemOperations
    {
        /// <summary>
        /// Single-bit flags, so several operations combine into one mask with bitwise OR, e.g.
        /// CREATE | WRITE = 0x9.
        /// </summary>
        public const uint CREATE = 0x00000001;
        public const uint DELETE = 0x00000002;
        public const uint RENAME = 0x00000004;
        public const uint WRITE = 0x00000008;
        public const uint READ = 0x00000010;
        public const uint EXECUTE = 0x00000020;
        public const uint SET_ATTRIBUTES = 0x00000040;
        public const uint SET_SECURITY = 0x00000080;
    }
}
