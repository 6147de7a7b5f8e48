/*
 * Logs each non-null VpnHost status event and forwards it to StatusReceived subscribers.
 */
using System;
using NLog;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;

namespace VpnHostEvents
{
    // Receives status events reported by the VpnHost, logs them and passes them on.
    internal sealed class VpnHostEventRelay : IVpnHostEventsHub
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public event Action<VpnHostStatusEvent>? StatusReceived;

        public void ReportEvent(VpnHostStatusEvent? statusEvent)
        {
            // A null event is logged and dropped without notifying subscribers.
            if (statusEvent == null)
            {
                _logger.Warn("Ignoring null VpnHost status event");
                return;
            }

            _logger.Info(
                $"VpnHost status {statusEvent.State} (protocol {statusEvent.Protocol}, error {statusEvent.Error})");

            // A throwing subscriber is logged and swallowed, so the reporting caller never sees
            // the exception; handlers after it in the invocation list are skipped.
            try
            {
                StatusReceived?.Invoke(statusEvent);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"VpnHost status subscriber failed for state {statusEvent.State}");
            }
        }
    }
}
