/*
 * The thread starts when the class is first touched. Its dispatcher is published only after
 * WaitForDispatcher has seen it created.
 */
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace UiDispatcher
{
    /// <summary>
    /// WPF dispatcher running on its own background single-threaded apartment thread.
    /// </summary>
    public static class UiThread
    {
        /// <summary>
        /// Stays null until WaitForDispatcher runs, so callers must call it before reading the
        /// Dispatcher property.
        /// </summary>
        private static Dispatcher dispatcher;

        private static readonly Thread uiThread;

        public static Dispatcher Dispatcher
        {
            get
            {
                return dispatcher;
            }
            private set
            {
                dispatcher = value;
            }
        }

        static UiThread()
        {
            uiThread = new Thread(messageLoop);
            uiThread.SetApartmentState(ApartmentState.STA);
            // As a background thread, it does not keep the process alive once the foreground
            // threads have ended.
            uiThread.IsBackground = true;
            uiThread.Start();
        }

        private static void messageLoop()
        {
            System.Windows.Threading.Dispatcher.Run();
        }

        public static void WaitForDispatcher()
        {
            // Dispatcher.Run creates the thread's dispatcher only after the thread has actually
            // started running, so this busy-waits until FromThread finds it.
            SpinWait.SpinUntil(
                () => System.Windows.Threading.Dispatcher.FromThread(uiThread) != null);

            Dispatcher = System.Windows.Threading.Dispatcher.FromThread(uiThread);
        }
    }
}
