/*
 * Logs each session change reason and then passes it to every handler registered through a private
 * event, which callers reach only through the add and remove methods.
 */
using System;
using System.ComponentModel.Design;
using System.ServiceProcess;
using NLog;

namespace SessionMonitoring
{
    public class SessionChangeNotifier : ISessionChangeNotifier
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private event Action<SessionChangeReason> LocalSessionChanged;

        public void AddSessionChangeHandler(Action<SessionChangeReason> value)
        {
            LocalSessionChanged += value;
        }

        public void RemoveSessionChangeHandler(Action<SessionChangeReason> value)
        {
            LocalSessionChanged -= value;
        }

        public void NotifySessionChange(SessionChangeReason changeDescription)
        {
            Log.Info($"[SessionChangeNotifier] {changeDescription}");
            // With no handlers registered, the change is only logged. Handlers run in registration
            // order, and one that throws stops the rest and passes the exception to the caller.
            LocalSessionChanged?.Invoke(changeDescription);
        }
    }
}
