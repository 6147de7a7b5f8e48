// Stands in for the self-protection driver client cphsmon-client.dll (Cphsmon.Api), which can't be had:
// only the members that 001_ZenroraSelfProtection and the agent's start-up call.
namespace Cphsmon.Api.Model
{
    /// <summary>
    /// A path (or a pattern with a trailing *) and the Enums.FileOperations that the driver blocks
    /// on it for processes that are not protected.
    /// </summary>
    public class FileSystemRule
    {
        public string Path { get; set; }

        public uint Operations { get; set; }
    }
}
