using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DorlaTor.Core.NamedPipesIpc
{
    /// <summary>
    /// Process id of the process at the other end of a connected pipe, as the system reports it:
    /// on Windows through the named-pipe API, on Linux (where .NET pipes are Unix sockets) through
    /// the socket's peer credentials. 0 when it cannot be had.
    /// </summary>
    internal static class PipePeer
    {
        private const int SOL_SOCKET = 1;

        private const int SO_PEERCRED = 17;

        [StructLayout(LayoutKind.Sequential)]
        private struct UCred
        {
            public int Pid;
            public uint Uid;
            public uint Gid;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

        [DllImport("libc", SetLastError = true)]
        private static extern int getsockopt(int socket, int level, int optionName, ref UCred optionValue, ref int optionLength);

        public static int GetProcessId(PipeStream stream)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    uint pid;
                    bool ok = stream is NamedPipeServerStream
                        ? GetNamedPipeClientProcessId(stream.SafePipeHandle, out pid)
                        : GetNamedPipeServerProcessId(stream.SafePipeHandle, out pid);
                    return ok ? (int)pid : 0;
                }
                if (OperatingSystem.IsLinux())
                {
                    var credentials = new UCred();
                    int length = Marshal.SizeOf<UCred>();
                    int fd = (int)stream.SafePipeHandle.DangerousGetHandle();
                    return getsockopt(fd, SOL_SOCKET, SO_PEERCRED, ref credentials, ref length) == 0 ? credentials.Pid : 0;
                }
            }
            catch (Exception)
            {
                // Treated as unknown.
            }
            return 0;
        }
    }
}
