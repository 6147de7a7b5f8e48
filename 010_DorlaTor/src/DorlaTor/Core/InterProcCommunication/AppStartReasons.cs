using System;

namespace DorlaTor.Core.Ipc.Model
{
    /// <summary>
    /// Why the desktop program is started, passed on its command line (AppStartReasonCmdArg);
    /// the autorun entry keeps the reasons it starts with (AutoRun, StartOnBoot, ...).
    /// </summary>
    [Flags]
    public enum AppStartReasons
    {
        None = 0,
        AutoRun = 0x1,
        StartOnBoot = 0x2,
        CloseToTray = 0x4,
        AlwaysOn = 0x8,
        ResumeVpn = 0x10,
        UpdateCompleted = 0x20,
        UpdateFailed = 0x40,
        ManualUpdate = 0x80,
        UpgradeStopped = 0x100,
        RestartServ = 0x200,
        UserSwitched = 0x400,
        OnSessionChanged = 0x800,
        RemoteUiRequest = 0x1000,
        TrustedWifiProtectionTurnOff = 0x2000,
        // Names the copies of the updater and the desktop program use for the same reasons.
        UpdateSuccess = UpdateCompleted,
        UpdateSucceeded = UpdateCompleted,
        UpdateError = UpdateFailed,
        Upgrade = UpdateFailed,
        AgentRestart = RestartServ,
    }
}
