using Diagnostics.Writers;

namespace DpcStateChanges
{
    /// <summary>
    /// Handler for DPC_STATE_CHANGED events; only logs that the event was received.
    /// </summary>
    public class DpcStateChangedHandler : ILogWriter
    {
        private static readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        public void Write(string result)
        {
            // The payload is ignored; only receipt is logged.
            _log.Info("[DPCStateChanged] Received DPC_STATE_CHANGED event");
        }
    }
}
