/*
 * Test subclass of UninstallGuard that fixes the confirmation code and lets the constructor
 * argument decide whether opening the uninstall window succeeds. The remaining constructor
 * arguments go to the base guard.
 */
using DorlaTor.Uninstall;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.ViewModel.Wrappers.ExternalModulesWrappers;

namespace DorlaTor.ViewModel.Mock;

public class UninstallHandlerMock : UninstallGuard
{
    public bool InUninstallSequence { get; private set; }
    public bool ShouldOpenUninstallWindow { get; private set; }

    public UninstallHandlerMock(
        UninstallGuard.StartupArgsHolder e,
        InternalDependenciesManager internalDependenciesManager,
        IProcessExitService processExit,
        IConfirmationCodeService codeService,
        bool shouldOpenUninstallWindow = true)
        : base(e,internalDependenciesManager, processExit, codeService)
    {
        // Always set to true, so a test can treat the guard as already in the uninstall sequence.
        InUninstallSequence = true;
        ShouldOpenUninstallWindow = shouldOpenUninstallWindow;
    }

    /// <summary>
    /// A fixed code, so tests know the expected value in advance.
    /// </summary>
    public override string GenerateAdminConfirmationCode() { return "testCode"; }

    /// <summary>
    /// Ignores originalCode and returns the flag from the constructor, which defaults to true.
    /// </summary>
    public override bool OpenUninstallWindow(string originalCode)
    {
        return ShouldOpenUninstallWindow;
    }
}
