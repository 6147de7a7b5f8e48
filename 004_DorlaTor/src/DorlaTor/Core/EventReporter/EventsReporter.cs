/*
 * Sends analytics events to a back-end service through a client built on each call from the
 * application's IPC invoker. The caller either fires and forgets or waits a bounded time. Failures
 * of the report itself are logged rather than thrown.
 */
using System;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Wpf;

namespace DorlaTor.Core.EventReporter
{
    /// <summary>
    ///     Used to save events for analytics.
    /// </summary>
    public static class EventsReporter
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        ///     Will save event on the yarkon back-end.
        /// </summary>
        /// <param name="awaitExecution">If true, will await until report has returned.</param>
        /// <param name="evt">The event to be sent.</param>
        public static async Task ReportYarkonEvent(ReportingEvent evt, bool awaitExecution = false)
        {
            var sd = new SvcClientFactory(DorlaTor.WpfApplication.Current.IpcCallInvoker);
            var eventReportingSvc = sd.Create<IEventReportingSvc>();
            var task = eventReportingSvc.ReportYarkonEvent(evt);

            if (!awaitExecution)
            {
                // Fire-and-forget: the method returns at once, and the continuation logs when the
                // report ends, with t.Exception null on success.
                task.ContinueWith(t => _logger.Info(t.Exception, "ReportYarkonEvent finished"));
                return;
            }

            try
            {
                // With no more than a one-second wait, a slow report keeps running after the
                // timeout, but its result is no longer observed here.
                var delayTask = Task.Delay(1000);
                var completed = await Task.WhenAny(task, delayTask).ConfigureAwait(false);
                if (completed == task)
                {
                    // Awaiting the finished task rethrows any fault it holds, so the catch below
                    // logs it.
                    await task.ConfigureAwait(false);
                }
                else
                {
                    _logger.Warn("ReportYarkonEvent timed out for event " + evt?.EventName);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "ReportYarkonEvent failed for event " + evt?.EventName);
            }
        }
    }
}
