using System;
using System.ServiceProcess;
using System.Threading;
using NLog;
using Sessions.Monitoring;

namespace SessionChange;

/// <summary>
/// Relays Windows session change events to whoever subscribed, and latches once a session logon is seen.
/// </summary>
public class SessionChangeNotifier : ISessionMonitor
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    // 0 = not latched, 1 = latched.
    private int _sessionLogon;

    public void AddSessionChangeHandler(Action<SessionChangeReason> callback)
    {
        SessionChangeReceived += callback;
    }

    public void RemoveSessionChangeHandler(Action<SessionChangeReason> callback)
    {
        SessionChangeReceived -= callback;
    }

    /// <summary>
    /// True once a session logon has been relayed.
    /// </summary>
    public bool GetIsMonitoring() => Volatile.Read(ref _sessionLogon) == 1;

    private event Action<SessionChangeReason> SessionChangeReceived;

    public void RaiseSessionChange(SessionChangeReason reason)
    {
        Logger.Info($"[SessionChangeNotifier] {reason}");
        if (reason == SessionChangeReason.SessionLogon)
        {
            // The latch is set before handlers run, so a handler that checks GetIsMonitoring
            // during a logon already sees true.
            Interlocked.Exchange(ref _sessionLogon, 1);
        }
        // The delegate is read once, so a handler removed on another thread during the call may
        // still receive this event.
        SessionChangeReceived?.Invoke(reason);
    }
}
