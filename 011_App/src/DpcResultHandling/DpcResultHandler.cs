using System;
using Newtonsoft.Json;
using DorlaTor.Core.Osquery;
using Diagnostics.Writers;

namespace DpcResultHandling
{
    /// <summary>
    /// Handles the DPC_RESULT event by invoking any live subscriber via the OnResult event.
    /// </summary>
    public class DpcResultHandler : ILogWriter
    {
        private static readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Invoked with the deserialized result whenever a DPC_RESULT event is received.
        /// </summary>
        public event Action<TotalDpcResult>? OnResult;

        /// <summary>
        /// Runs on every DPC_RESULT event, even when the payload cannot be parsed.
        /// </summary>
        public void Write(string result)
        {
            _log.Info("[DPCResult] Received DPC_RESULT event");

            TotalDpcResult? deserializedResult = null;
            try
            {
                deserializedResult = JsonConvert.DeserializeObject<TotalDpcResult>(result);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[DPCResult] Failed to deserialize TotalDpcResult payload");
            }

            // Subscribers receive null when deserialization fails or the payload is the JSON
            // literal null, so they must handle a null result.
            OnResult?.Invoke(deserializedResult);
        }
    }
}
