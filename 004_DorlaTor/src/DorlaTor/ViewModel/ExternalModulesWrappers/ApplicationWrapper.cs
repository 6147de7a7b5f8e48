/*
 * Gives access to the running WPF application's dispatcher, main window and resources, and shuts
 * the application down.
 */
using System.Windows;
using System.Windows.Threading;
using App.Shell;

namespace DorlaTor.ViewModel.ExternalModulesWrappers;

public class ApplicationWrapper : IApplicationWrapper
{
    public Dispatcher Dispatcher { get {return Application.Current.Dispatcher; } }
    public Window MainWindow { get { return Application.Current.MainWindow; } }

    public void Shutdown(int exitCode = 0)
    {
        // Runs before Shutdown, so the hooks are removed before the application starts closing.
        AppShell.RemoveBlockingClosureHooks2();

        Application.Current.Shutdown(exitCode);
    }

    public object? GetResource(string key)
    {
        // Returns null instead of throwing when there is no current application or the key is
        // absent.
        return (Application.Current?.Resources.Contains(key) ?? false) 
            ? Application.Current.Resources[key]
            : null;
    }
}
