/*
 * Session changes are carried as System.ServiceProcess SessionChangeReason values to Action
 * handlers. RaiseSessionChange lets callers push a reason in directly.
 */
using System;
using System.ServiceProcess;

namespace Sessions.Monitoring;

/// <summary>
/// Receives Windows session change events.
/// </summary>
public interface ISessionMonitor
{
    void AddSessionChangeHandler(Action<SessionChangeReason> handler);

    void RemoveSessionChangeHandler(Action<SessionChangeReason> handler);

    bool GetIsMonitoring();

    void RaiseSessionChange(SessionChangeReason reason);
}
