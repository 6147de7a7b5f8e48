namespace DorlaTor.Core.Security
{
    /// <summary>
    /// Check of the process at the other end of an IPC pipe.
    /// </summary>
    public interface IProcessVerifier
    {
        /// <summary>
        /// True when the process may talk on the pipe.
        /// </summary>
        bool Verify(int processId);
    }
}
