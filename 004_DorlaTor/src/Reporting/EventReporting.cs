/*
 * Sends a reporting event to the event-reporting service through the application's IPC call
 * invoker. By default it does not wait, and a fault is only logged by a continuation. With
 * awaitExecution it waits at most one second and logs a timeout or exception instead of throwing.
 * Failures while building the client or starting the call happen before the try block and reach
 * the caller.
 */
using NLog;
using DorlaTor;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.NamedPipesIpc;
using System;
using System.Threading.Tasks;

namespace Reporting {
    public static class EventReporting {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        public static async Task ReportEventAsync(ReportingEvent evt, bool awaitExecution = false) {
            var pending = new SvcClientFactory(WpfApplication.GetInstance().GetServiceHub().IpcCallInvoker)
                .Create<IEventReportingSvc>()
                .ReportYarkonEvent(evt);

            if (!awaitExecution) {
                _ = pending.ContinueWith(
                    t => Log.Warn(t.Exception, "ReportYarkonEvent faulted"),
                    System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                return;
            }

            try {
                // WhenAny does not cancel the call, so after a timeout it keeps running
                // unobserved.
                var first = await Task.WhenAny(pending, Task.Delay(1000)).ConfigureAwait(false);
                if (ReferenceEquals(first, pending))
                    await pending;
                else
                    Log.Warn("ReportYarkonEvent timed out for event " + evt?.EventName);
            }
            catch (Exception ex) {
                Log.Error(ex, "ReportYarkonEvent failed for event " + evt?.EventName);
            }
        }
    }
}
