/*
 * Contract that exposes the taskbar icon view model and the current app version.
 */
using DorlaTor.Core.WebApiInterface;
using System;

namespace Info
{
    public interface IAppContext
    {
        DorlaTor.ViewModel.ITaskbarIconVm TaskbarIconVm { get; }
        Version CurrentAppVersion { get; }
    }
}
