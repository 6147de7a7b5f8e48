using System;
using System.Collections.Generic;
using System.Linq;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Model;

namespace JumpLists
{
    /// <summary>
    /// Command-line switches of the desktop program: those the jump list, the updater, the
    /// uninstaller and a restarting instance pass to it, and the start reasons the autorun entry
    /// gives it (AppStartReasonCmdArg). Switches are matched whole, ignoring case.
    /// </summary>
    public static class JumpListArguments
    {
        /// <summary>Quit as the tray menu does.</summary>
        public const string Quit = "/quit";

        /// <summary>Quit at once (the updater stops the running program with it); starts nothing.</summary>
        public const string Exit = "/exit";

        /// <summary>Started again beside a running instance.</summary>
        public const string Relaunch = "/relaunch";

        /// <summary>The program is being uninstalled: quit and clear its settings.</summary>
        public const string Uninstall = "/uninstall";

        /// <summary>Started after a successful update: the updater's start reason (/StartReasons:32).</summary>
        public static readonly string Settings = AppStartReasonCmdArg.Compose(AppStartReasons.UpdateCompleted);

        /// <summary>Started in the background after a silent install.</summary>
        public const string Background = "/background";

        /// <summary>
        /// Started after a user switch (the agent's start reason, /StartReasons:1024); the main window
        /// is not brought up.
        /// </summary>
        public static readonly string NoAutoUpdate = AppStartReasonCmdArg.Compose(AppStartReasons.UserSwitched);

        /// <summary>
        /// The updater asks whether uninstall is allowed (the exit code answers); this instance may
        /// run beside the running one.
        /// </summary>
        public const string UninstallEnforcement = "/CheckUninstallAllowed";

        /// <summary>The jump list's sign-out task.</summary>
        public const string SignOut = "/signout";

        /// <summary>Passed by RestartApp to the new instance; the quitting one ignores it.</summary>
        public const string Restart = "/restart";

        /// <summary>Quit when sign-in fails instead of going back to the sign-in page.</summary>
        public const string QuitOnLoginFailure = "/quitonloginfailure";

        /// <summary>This process was started with Windows (the autorun entry's start-on-boot reason).</summary>
        public static bool HasStartupDelay()
        {
            return IsWindowsStartup(Environment.GetCommandLineArgs());
        }

        public static bool IsWindowsStartup(IEnumerable<string> args)
        {
            return AppStartReasonCmdArg.Parse(string.Join(" ", args)).HasFlag(AppStartReasons.StartOnBoot);
        }

        public static bool IsQuitOnLoginFailure()
        {
            return Environment.GetCommandLineArgs().Contains(QuitOnLoginFailure, StringComparer.OrdinalIgnoreCase);
        }
    }
}
