/*
 * Starts and stops monitoring for a given notification handler, which is passed to both calls.
 */
using EventHandling;

namespace Monitoring.Watchers;

public interface IMonitorWatcher
{
    void StartMonitoring(INotificationHandler handler);

    void StopMonitoring(INotificationHandler handler);
}
