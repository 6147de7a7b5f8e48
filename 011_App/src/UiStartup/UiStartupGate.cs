/*
 * Decides whether the UI should start when a user signs in and, if so, builds its launch arguments
 * from the configured start reasons. TryGetUserName runs three checks in order: the start reasons,
 * the Startup apps approval, then the access checker for the signing-in SID. The first check that
 * fails returns false and leaves launchArgs null.
 */
using System;
using System.Security.Principal;
using NLog;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.InterProcCommunication;
using Zenrora.SelfProtection.RegistryProtection;
using UserAccess;
using UserNameResolution;

namespace UiStartup;

public sealed class UiStartupGate : IUserNameResolver
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly Func<AppStartReasons> _optionsProvider;
    private readonly IStartupApprovalManager _startupApprovalManager;
    private readonly IUserAccessChecker _policy;

    public UiStartupGate(
        Func<AppStartReasons> optionsProvider,
        IStartupApprovalManager startupApprovalManager,
        IUserAccessChecker policy)
    {
        _optionsProvider = optionsProvider;
        _startupApprovalManager = startupApprovalManager;
        _policy = policy;
    }

    public bool TryGetUserName(SecurityIdentifier logonUserSid, out string launchArgs)
    {
        launchArgs = null;
        var reasons = _optionsProvider();
        // Either AutoRun or CloseToTray is enough to continue; with neither flag set, no later
        // check runs.
        if (!reasons.HasFlag(AppStartReasons.AutoRun) && !reasons.HasFlag(AppStartReasons.CloseToTray))
        {
            Logger.Info("UI start at sign-in skipped: the agent is not set to start with Windows");
            return false;
        }

        if (_startupApprovalManager.IsAgentStartupTurnedOff())
        {
            Logger.Info("UI start at sign-in skipped: the agent is turned off in Windows Startup apps");
            return false;
        }

        // Here a true result from the checker is what blocks the start, so launchArgs stays null.
        if (_policy.IsAccountAllowed(logonUserSid))
        {
            Logger.Info("UI start at sign-in skipped: a Windows policy turns off the machine startup apps");
            return false;
        }

        // The arguments are built from the same reasons value read at the top, so they match what
        // was checked above.
        launchArgs = AppStartReasonCmdArg.Compose(reasons);
        return true;
    }
}
