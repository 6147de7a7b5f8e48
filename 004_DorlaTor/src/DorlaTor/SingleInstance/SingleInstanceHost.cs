using System.Threading;
using Microsoft.VisualBasic.ApplicationServices;

namespace DorlaTor.SingleInstance
{
    /// <summary>
    /// Runs the application once per user session through the Visual Basic application model: the
    /// first instance gets OnStartup, a later one hands its command line to the first instance's
    /// OnStartupNextInstance (on the WPF application's UI thread) and its RunSingleInstance throws
    /// CantStartSingleInstanceException.
    /// </summary>
    public abstract class SingleInstanceHost
    {
        private readonly Host host;

        protected SingleInstanceHost()
        {
            host = new Host(this);
        }

        /// <summary>False lets this instance start beside a running one.</summary>
        protected virtual bool IsSingleInstanceEnforced(string[] args)
        {
            return true;
        }

        protected abstract void OnStartup(StartupEventArgs e);

        protected virtual void OnStartupNextInstance(StartupNextInstanceEventArgs e)
        {
        }

        protected void RunSingleInstance(string[] args)
        {
            host.Run(IsSingleInstanceEnforced(args), args);
        }

        private sealed class Host : WindowsFormsApplicationBase
        {
            private readonly SingleInstanceHost owner;

            public Host(SingleInstanceHost owner)
            {
                this.owner = owner;
            }

            public void Run(bool singleInstance, string[] args)
            {
                IsSingleInstance = singleInstance;
                Run(args);
            }

            protected override bool OnStartup(StartupEventArgs eventArgs)
            {
                owner.OnStartup(eventArgs);
                // No WinForms main form: the WPF application has already run and ended.
                return false;
            }

            protected override void OnStartupNextInstance(StartupNextInstanceEventArgs eventArgs)
            {
                // Without a WinForms main form the application model raises this on the thread-pool
                // thread that read the next instance's pipe; the WPF windows and Shutdown belong to
                // the application's UI thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() => owner.OnStartupNextInstance(eventArgs));
            }
        }
    }
}
