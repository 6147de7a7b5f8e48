namespace Zenrora.SelfProtection.Events.Constants
{
    /// <summary>
    /// Process operation type constants supplied by the kernel-mode driver.
    /// </summary>
    public static class ProcessOperations
    {
        /// <summary>
        /// Sequential codes, not flags: compare with ==, since HANDLE_CREATE is zero and a bit test
        /// against it always fails.
        /// </summary>
        public const uint HANDLE_CREATE = 0x00000000;
        public const uint HANDLE_DUPLICATE = 0x00000001;
    }
}
