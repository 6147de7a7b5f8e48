using System.Threading;
using System.Windows.Threading;

namespace StaDispatcher;

public static class DispatcherHost
{
    private static Dispatcher? _dispatcher;
    private static readonly Thread dispatcherThread;

    public static Dispatcher? GetDispatcher() => _dispatcher;

    private static void SetDispatcher(Dispatcher? dispatcher) => _dispatcher = dispatcher;

    static DispatcherHost()
    {
        dispatcherThread = new Thread(() =>
        {
            Dispatcher.Run();
        });

        // WPF window must be created on an STA thread.
        dispatcherThread.SetApartmentState(ApartmentState.STA);
        dispatcherThread.IsBackground = true;

        dispatcherThread.Start();
    }

    /// <summary>
    /// Waits for the WPF Dispatcher to be ready.
    /// </summary>
    public static void WaitForDispatcher()
    {
        SpinWait.SpinUntil(() => Dispatcher.FromThread(dispatcherThread) is not null);
        SetDispatcher(Dispatcher.FromThread(dispatcherThread));
    }
}
