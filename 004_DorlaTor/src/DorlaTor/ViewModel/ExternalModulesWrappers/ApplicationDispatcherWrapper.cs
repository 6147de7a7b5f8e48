/*
 * Forwards calls to the dispatcher of the running WPF application, which is looked up on every
 * call, so each member needs Application.Current to be set. The async members return the task of
 * the DispatcherOperation so callers can await the queued work.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace DorlaTor.ViewModel.ExternalModulesWrappers;

public class ApplicationDispatcherWrapper : IApplicationDispatcherWrapper
{
    public Task BeginInvoke(Delegate method, params object[] args)
    {
        return Application.Current.Dispatcher.BeginInvoke(method, args).Task;
    }
                
    public void Invoke(Action action)
    {
        // Blocks the caller until the action has run on the dispatcher thread.
        Application.Current.Dispatcher.Invoke(action);    
    }
        
    public bool CheckAccess()
    {
        return Application.Current.Dispatcher.CheckAccess();
    }
 
    public Task InvokeAsync(Action action)
    {
        return Application.Current.Dispatcher.InvokeAsync(action).Task;
    }
}
