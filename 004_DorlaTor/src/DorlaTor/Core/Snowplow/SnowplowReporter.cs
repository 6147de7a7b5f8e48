/*
 * Forwards analytics reporting calls to the Snowplow service in another process over the
 * named-pipe IPC client held by the application's view model locator. Each method builds a fresh
 * SvcClientFactory from that shared client, creates an ISnowplowSvc proxy and makes one call on
 * it, so the class keeps no state between calls.
 */
using DorlaTor.Core.NamedPipesIpc;

namespace DorlaTor.Core.Snowplow
{
    public static class SnowplowReporter
    {
        public static void StartReporting()
        {
            SvcClientFactory svcClientFactory = new(WpfApplication.Instance.ViewModelLocator.IpcClient);
            svcClientFactory.Create<InterProcessCommunication.ISnowplowSvc>().StartReporting();
        }
        public static void FlushAndStopReporting()
        {
            SvcClientFactory svcClientFactory = new(WpfApplication.Instance.ViewModelLocator.IpcClient);
            svcClientFactory.Create<InterProcessCommunication.ISnowplowSvc>().FlushAndStopReporting();
        }

        public static void StopReporting()
        {
            SvcClientFactory svcClientFactory = new(WpfApplication.Instance.ViewModelLocator.IpcClient);
            svcClientFactory.Create<InterProcessCommunication.ISnowplowSvc>().StopReporting();
        }

        /// <summary>
        /// The returned task is not awaited, so the caller goes on at once. The continuation logs
        /// at Info level whether the call succeeded or failed, passing t.Exception, which is null
        /// on success.
        /// </summary>
        public static void ReportEvent(SnowplowEvent evt)
        {
            SvcClientFactory svcClientFactory = new(WpfApplication.Instance.ViewModelLocator.IpcClient);
            svcClientFactory.Create<InterProcessCommunication.ISnowplowSvc>().ReportEvent(evt).ContinueWith(t => NLog.LogManager.GetCurrentClassLogger().Info("ReportEvent finished", t.Exception));
        }
    }
}
