/*
 * Subclass of SettingsPageVm exposing its inherited members as public methods so tests can call
 * them. Each method forwards its arguments and return value unchanged, including the helper that
 * runs an action through the main-thread path.
 */
using System;
using DorlaTor.ViewModel.DependenciesManagers;

namespace DorlaTor.ViewModel.Mock;

public class SettingsPageVmMock : SettingsPageVm
{
    public SettingsPageVmMock(ExternalDependenciesManager externalDependenciesManager,
        StaticDependenciesManager staticDependenciesManager,
        InternalDependenciesManager internalDependenciesManager)
        : base(externalDependenciesManager, staticDependenciesManager, internalDependenciesManager)
    {
        
    }

    public void ApplyChangesImplMock()
    {
        ApplyChangesImpl();
    }
    
    public bool CmdTrustCurrentSsid_CanExecuteMock(object obj)
    {
        return CmdTrustCurrentSsid_CanExecute(obj);
    }
    
    public bool GetKillSwitchMock() { 
        return GetKillSwitch(); 
    }
    
    public void CallOnMainThreadMock(Action act)
    {
        CallOnMainThread(act);
    }
}
