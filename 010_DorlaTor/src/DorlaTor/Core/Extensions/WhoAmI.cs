using System;

namespace DorlaTor.Core.Extensions
{
    /// <summary>
    /// The user principal name (user@domain) of the signed-in Windows user, as "whoami /upn"
    /// prints it; empty for a local account, on failure or when the command times out.
    /// </summary>
    public static class WhoAmI
    {
        public static readonly TimeSpan WHOAMI_DEFAULT_COMMAND_TIMEOUT = TimeSpan.FromSeconds(5);

        public static string GetUserPrincipalNameFromOutput(TimeSpan? timeOut = null)
        {
            ProcessExecutionDetails details = default;
            int timeoutMs = timeOut.HasValue ? (int)timeOut.Value.TotalMilliseconds : int.MaxValue;
            return "whoami".TryExecute(new object[] { "/upn" }, ref details, logOutput: false, timeoutMs: timeoutMs)
                ? details.Output?.Trim() ?? string.Empty
                : string.Empty;
        }
    }
}
