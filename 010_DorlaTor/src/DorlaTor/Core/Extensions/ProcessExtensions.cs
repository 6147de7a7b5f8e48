using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using NLog;

namespace DorlaTor.Core.Extensions
{
    /// <summary>
    /// Runs command-line tools and collects their output (TryExecute), and starts programs in the
    /// session of the signed-in Windows user from the service (wtsapi32, CreateProcessAsUser).
    /// </summary>
    public static class ProcessExtensions
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs the file with the arguments and fills the details. Arguments are joined with
        /// spaces as they stand (a string may hold several words; empty ones are left out); a
        /// SecureString adds its own quotes and is masked in the logged command. With
        /// runElevated the file is started through the shell with the "runas" verb (no output
        /// is captured); without waitForExit the call returns once the process started. A run
        /// that fails is repeated until the attempts are used up. The service already runs as
        /// LocalSystem, so runAsSystem only shows in the log.
        /// </summary>
        public static bool TryExecute(this string fileName, object[] args, ref ProcessExecutionDetails details,
            string workingDirectory = null, bool runElevated = false, bool waitForExit = true,
            IDictionary<string, string> environment = null, bool logOutput = true,
            int timeoutMs = int.MaxValue, int attempts = 1, bool runAsSystem = false)
        {
            var arguments = (args ?? Array.Empty<object>()).Where(a => a != null && a.ToString().Length > 0).ToList();
            string commandArguments = string.Join(" ", arguments.Select(a => a.ToString()));
            string loggedCommand = fileName + " " + string.Join(" ", arguments.Select(a => a is SecureString s ? s.ToLogString() : a.ToString()));

            for (int attempt = 1; attempt <= Math.Max(attempts, 1); attempt++)
            {
                details = new ProcessExecutionDetails { ImageName = Path.GetFileName(fileName) };
                if (logOutput)
                {
                    Logger.Info($"Executing{(runAsSystem ? " (as system)" : string.Empty)}: {loggedCommand}");
                }

                try
                {
                    var startInfo = new ProcessStartInfo(fileName, commandArguments)
                    {
                        UseShellExecute = runElevated,
                        Verb = runElevated ? "runas" : string.Empty,
                        CreateNoWindow = true,
                        RedirectStandardOutput = !runElevated && waitForExit,
                        RedirectStandardError = !runElevated && waitForExit,
                        WorkingDirectory = workingDirectory ?? string.Empty,
                    };
                    if (environment != null)
                    {
                        foreach (var variable in environment)
                        {
                            startInfo.Environment[variable.Key] = variable.Value;
                        }
                    }

                    using var process = Process.Start(startInfo);
                    details.ExecutedCommand = loggedCommand;
                    if (!waitForExit || process == null)
                    {
                        details.Success = process != null;
                        return details.Success;
                    }

                    var output = startInfo.RedirectStandardOutput ? process.StandardOutput.ReadToEndAsync() : null;
                    var error = startInfo.RedirectStandardError ? process.StandardError.ReadToEndAsync() : null;
                    if (!process.WaitForExit(timeoutMs))
                    {
                        Logger.Warn($"{details.ImageName} did not exit within {timeoutMs} ms");
                        continue;
                    }

                    details.ExitCode = process.ExitCode;
                    details.Output = output?.GetAwaiter().GetResult();
                    details.StandardError = error?.GetAwaiter().GetResult();
                    details.Success = process.ExitCode == 0;
                    if (logOutput)
                    {
                        Logger.Debug($"{details.ImageName} exited with {details.ExitCode}: {details.Output} {details.StandardError}");
                    }
                    if (details.Success)
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    details.StandardError = e.Message;
                    Logger.Warn(e, $"Cannot execute {loggedCommand}");
                }
            }

            return false;
        }

        public static bool TryExecute(this string fileName, IEnumerable<object> args, out ProcessExecutionDetails details,
            string workingDirectory = null, bool runElevated = false, bool waitForExit = true,
            IDictionary<string, string> environment = null, bool logOutput = true,
            int timeoutMs = int.MaxValue, int attempts = 1, bool runAsSystem = false)
        {
            details = default;
            return TryExecute(fileName, args?.ToArray(), ref details, workingDirectory, runElevated, waitForExit,
                environment, logOutput, timeoutMs, attempts, runAsSystem);
        }

        /// <summary>Runs the file with the arguments and waits for it, when its output is not needed.</summary>
        public static bool TryExecute(this string fileName, object[] args)
        {
            ProcessExecutionDetails details = default;
            return TryExecute(fileName, args, ref details);
        }

        /// <summary>Runs the file without arguments.</summary>
        public static bool TryExecute(this string fileName, out ProcessExecutionDetails details)
        {
            return TryExecute(fileName, Array.Empty<object>(), out details);
        }

        /// <summary>Runs a command line given as its parts: the file first, then its arguments.</summary>
        public static bool TryExecute(this string[] commandLine, out ProcessExecutionDetails details)
        {
            return TryExecute(commandLine[0], commandLine.Skip(1).Cast<object>(), out details);
        }

        /// <summary>
        /// Starts the program in the active session of the signed-in user, under that user's
        /// account and environment. Needs the rights of LocalSystem.
        /// </summary>
        public static bool StartProcessAsCurrentUser(this string appPath, string cmdLine = null, string workDir = null, bool visible = true)
        {
            IntPtr userToken = IntPtr.Zero;
            IntPtr environmentBlock = IntPtr.Zero;
            var processInfo = new PROCESS_INFORMATION();
            try
            {
                userToken = GetSessionUserToken();
                if (!CreateEnvironmentBlock(out environmentBlock, userToken, false))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                var startupInfo = new STARTUPINFO
                {
                    cb = Marshal.SizeOf<STARTUPINFO>(),
                    lpDesktop = @"winsta0\default",
                    dwFlags = STARTF_USESHOWWINDOW,
                    wShowWindow = (short)(visible ? SW_SHOW : SW_HIDE),
                };
                string commandLine = "\"" + appPath + "\"" + (string.IsNullOrEmpty(cmdLine) ? string.Empty : " " + cmdLine);
                uint flags = CREATE_UNICODE_ENVIRONMENT | (visible ? CREATE_NEW_CONSOLE : CREATE_NO_WINDOW);
                if (!CreateProcessAsUser(userToken, appPath, commandLine, IntPtr.Zero, IntPtr.Zero, false, flags,
                        environmentBlock, workDir, ref startupInfo, out processInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                Logger.Info($"Started {commandLine} as the current user (pid {processInfo.dwProcessId})");
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Cannot start {appPath} as the current user");
                return false;
            }
            finally
            {
                CloseIfOpen(processInfo.hThread);
                CloseIfOpen(processInfo.hProcess);
                if (environmentBlock != IntPtr.Zero)
                {
                    DestroyEnvironmentBlock(environmentBlock);
                }
                CloseIfOpen(userToken);
            }
        }

        /// <summary>
        /// Runs the action impersonating the signed-in user; throws InvalidOperationException when
        /// there is none.
        /// </summary>
        public static void RunAsCurrentUser(Action action)
        {
            IntPtr userToken;
            try
            {
                userToken = GetSessionUserToken();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("No signed-in user to impersonate: " + e.Message, e);
            }

            using var handle = new SafeAccessTokenHandle(userToken);
            WindowsIdentity.RunImpersonated(handle, action);
        }

        /// <summary>The signed-in user of the active session, or null when there is none.</summary>
        public static SecurityIdentifier GetCurrentWinUserSid()
        {
            try
            {
                using var handle = new SafeAccessTokenHandle(GetSessionUserToken());
                using var identity = new WindowsIdentity(handle.DangerousGetHandle());
                return identity.User;
            }
            catch (Exception e)
            {
                Logger.Debug(e, "No signed-in user");
                return null;
            }
        }

        /// <summary>
        /// From the desktop program, which may run elevated under another account: the user
        /// who owns the shell (explorer) of this session, else the program's own user.
        /// </summary>
        public static SecurityIdentifier GetCurrentWinUserSidFromUI()
        {
            int sessionId = Process.GetCurrentProcess().SessionId;
            foreach (var explorer in Process.GetProcessesByName("explorer").Where(p => p.SessionId == sessionId))
            {
                var owner = explorer.OwnerSid();
                if (!Win32ProcessExtensions.IsNullSid(owner))
                {
                    return owner;
                }
            }
            return WindowsIdentity.GetCurrent().User;
        }

        public static bool IsInteractiveUserSessionActive()
        {
            return !Win32ProcessExtensions.IsNullSid(GetCurrentWinUserSid());
        }

        /// <summary>Kills every process of that name; true when none is left running.</summary>
        public static bool KillProcess(this string processName)
        {
            bool allKilled = true;
            foreach (var process in Process.GetProcessesByName(processName))
            {
                try
                {
                    process.Kill();
                    allKilled &= process.WaitForExit(5000);
                }
                catch (Exception e)
                {
                    Logger.Warn(e, $"Cannot kill {processName} ({process.Id})");
                    allKilled = false;
                }
            }
            return allKilled;
        }

        /// <summary>The processes that hold the file open, as the Restart Manager reports them.</summary>
        public static List<Process> GetFileLockingProcesses(this string path)
        {
            var processes = new List<Process>();
            if (RmStartSession(out uint session, 0, Guid.NewGuid().ToString()) != 0)
            {
                throw new Win32Exception("Cannot start a Restart Manager session");
            }

            try
            {
                string[] resources = { path };
                if (RmRegisterResources(session, (uint)resources.Length, resources, 0, null, 0, null) != 0)
                {
                    throw new Win32Exception("Cannot register " + path + " with the Restart Manager");
                }

                uint needed = 0;
                uint count = 0;
                int result = RmGetList(session, out needed, ref count, null, out _);
                if (result == ERROR_MORE_DATA)
                {
                    var infos = new RM_PROCESS_INFO[needed];
                    count = needed;
                    result = RmGetList(session, out needed, ref count, infos, out _);
                    if (result == 0)
                    {
                        foreach (var info in infos.Take((int)count))
                        {
                            try
                            {
                                processes.Add(Process.GetProcessById(info.Process.dwProcessId));
                            }
                            catch (ArgumentException)
                            {
                                // The process exited meanwhile.
                            }
                        }
                    }
                }
                if (result != 0)
                {
                    throw new Win32Exception(result, "Cannot list the processes locking " + path);
                }
            }
            finally
            {
                RmEndSession(session);
            }

            return processes;
        }

        private static IntPtr GetSessionUserToken()
        {
            uint sessionId = GetActiveSessionId();
            if (!WTSQueryUserToken(sessionId, out IntPtr impersonationToken))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                if (!DuplicateTokenEx(impersonationToken, 0, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out IntPtr primaryToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return primaryToken;
            }
            finally
            {
                CloseHandle(impersonationToken);
            }
        }

        /// <summary>The first active session (console or remote), else the console session.</summary>
        private static uint GetActiveSessionId()
        {
            if (WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr sessions, out int count))
            {
                try
                {
                    int size = Marshal.SizeOf<WTS_SESSION_INFO>();
                    for (int i = 0; i < count; i++)
                    {
                        var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(sessions + i * size);
                        if (info.State == WTSActive)
                        {
                            return info.SessionID;
                        }
                    }
                }
                finally
                {
                    WTSFreeMemory(sessions);
                }
            }
            return WTSGetActiveConsoleSessionId();
        }

        private static void CloseIfOpen(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
            {
                CloseHandle(handle);
            }
        }

        private const int WTSActive = 0;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint CREATE_NEW_CONSOLE = 0x00000010;
        private const uint CREATE_NO_WINDOW = 0x08000000;
        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;
        private const int ERROR_MORE_DATA = 234;

        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public uint SessionID;
            public IntPtr pWinStationName;
            public int State;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessionInfo, out int count);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
            IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, string sessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint sessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint sessionHandle, uint fileCount, string[] fileNames,
            uint applicationCount, RM_UNIQUE_PROCESS[] applications, uint serviceCount, string[] serviceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint sessionHandle, out uint procInfoNeeded, ref uint procInfo,
            [In, Out] RM_PROCESS_INFO[] affectedApps, out uint rebootReasons);
    }
}
