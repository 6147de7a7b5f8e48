/*
 * The static constructor starts a background STA thread that runs a WPF dispatcher loop.
 * Initialize then publishes that thread's Dispatcher. Dispatcher stays null until Initialize has
 * returned.
 */
using System.Threading;
using System.Windows.Threading;

namespace StaDispatcher
{
    public static class StaThreadDispatcher
    {
        public static Dispatcher Dispatcher { get; private set; }
        private static readonly Thread queueWorkerThread;            

        static StaThreadDispatcher()
        {
            queueWorkerThread = new Thread(RunDispatcher);
            queueWorkerThread.SetApartmentState(ApartmentState.STA);
            queueWorkerThread.IsBackground = true;
            queueWorkerThread.Start();
        }

        private static void RunDispatcher()
        {
            Dispatcher.Run();
        }

        public static void Initialize()
        {
            // The worker thread creates its dispatcher asynchronously after Start, so this spins
            // until FromThread stops returning null.
            SpinWait.SpinUntil(() => Dispatcher.FromThread(queueWorkerThread) != null);
            Dispatcher = Dispatcher.FromThread(queueWorkerThread);
        }
    }
}
