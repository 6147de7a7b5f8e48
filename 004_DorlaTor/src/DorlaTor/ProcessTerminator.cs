using System;
using System.Diagnostics;
using System.Threading;
using NLog;

namespace DorlaTor
{
    /// <summary>
    /// Ends the UI process with an exit code. The log is flushed first; if the orderly exit has not
    /// ended the process within the given time (a finalizer or a foreground thread can hold it),
    /// the process is killed.
    /// </summary>
    public static class ProcessTerminator
    {
        public static void Terminate(int exitCode, int timeoutMs)
        {
            LogManager.Flush(TimeSpan.FromMilliseconds(timeoutMs));
            new Thread(() =>
            {
                Thread.Sleep(timeoutMs);
                Process.GetCurrentProcess().Kill();
            }) { IsBackground = true }.Start();
            Environment.Exit(exitCode);
        }

        public static void ForceExit(int exitCode, int timeoutMs)
        {
            Terminate(exitCode, timeoutMs);
        }
    }
}
