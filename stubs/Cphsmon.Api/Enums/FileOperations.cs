// Stands in for the self-protection driver client cphsmon-client.dll (Cphsmon.Api), which can't be had:
// only the members that 001_ZenroraSelfProtection and the agent's start-up call.
namespace Cphsmon.Api.Enums
{
    /// <summary>
    /// File operation codes of filesystem events; single bits, so a rule can name several at once.
    /// The driver's header is not part of the tree: the values are the stand-in's own.
    /// </summary>
    public static class FileOperations
    {
        public const uint ACCESS = 0x00000001;
        public const uint OPEN = 0x00000002;
        public const uint CREATE = 0x00000004;
        public const uint READ = 0x00000008;
        public const uint WRITE = 0x00000010;
        public const uint RENAME = 0x00000020;
        public const uint NEW_HARDLINK = 0x00000040;
        public const uint DELETE = 0x00000080;
    }
}
