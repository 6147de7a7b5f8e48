/*
 * Subclass of LoginPageVm that re-exposes its inherited members as public methods so tests can
 * call them directly. The DoWork mocks first install the supplied startup-fix provider, then run
 * the handler on the calling thread with a new BackgroundWorker as sender and the given event
 * args. Results or errors come back through those args. The other methods forward their arguments
 * and return values unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Core.Vpn;
using DorlaTor.ViewModel.DependenciesManagers;
using ServiceStartupFixes;

namespace DorlaTor.ViewModel.Mock;

public class LoginPageVmMock : LoginPageVm
{
    public LoginPageVmMock(ExternalDependenciesManager externalDependenciesManager,
        StaticDependenciesManager staticDependenciesManager,
        InternalDependenciesManager internalDependenciesManager)
        : base(externalDependenciesManager, staticDependenciesManager, internalDependenciesManager)
    {
        
    }

    public void AutoLoginWorker_DoWorkMock(System.ComponentModel.DoWorkEventArgs e, IAsyncFlagProvider winServiceStartupFix)
    {
        // Assigned before the handler runs, so the handler sees the provider the test supplied.
        WinServiceStartupForAutoLogin = winServiceStartupFix;
        AutoLoginWorker_DoWork(new System.ComponentModel.BackgroundWorker(), e);
    }
    
    public void CallbackWorker_DoWorkMock(System.ComponentModel.DoWorkEventArgs e, IAsyncFlagProvider winServiceStartupFix)
    {
        WinServiceStartupForCallbackLogin = winServiceStartupFix;
        CallbackLoginWorker_DoWork(new System.ComponentModel.BackgroundWorker(), e);
    }
    
    public void LoginWorker_CompletedMock(System.ComponentModel.RunWorkerCompletedEventArgs e)
    {
        // The sender is a new worker that was never started, not the one that did the work.
        LoginWorker_Completed(new System.ComponentModel.BackgroundWorker(), e);
    }

    public bool CheckLoginCancelledDueSignOutMock(CancellationToken token)
    {
        return CheckLoginCancelledDueSignOut(token);
    } 

    public async Task ContinueToMainMock(CancellationToken token)
    {
        await ContinueToMain(token);
    }

    public void ProcessNavigationParamsMock(WorkspaceSelectionPageParams param) 
    { 
        ProcessNavigationParams(param); 
    }

    public void SetPresharedKeyToGlobalConfigValueMock()
    {
        SetPresharedKeyToGlobalConfigValue();
    }
}
