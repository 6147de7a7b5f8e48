/*
 * Handles the Disconnected state by logging the payload as compact JSON, or the word null when
 * there is none, and then always invoking the completion callback.
 */
#pragma warning disable MD002
using System;
using NLog;

namespace StateHandlers.Disconnected
{
    public class DisconnectedStateHandler : StateHandlers.Base.StateHandlerBase
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        public DisconnectedStateHandler(Sessions.Context.SessionContext serviceRegistry, Action onConnectedCallback) : base(serviceRegistry, onConnectedCallback)
        {
        }

        /// <summary>
        /// No field is required, so any payload, including none at all, reports Disconnected.
        /// </summary>
        public override void Write(Newtonsoft.Json.Linq.JObject data = null)
        {
            // Log the disconnected state
            Log.Info("Handling Disconnected state. Data: {0}", data?.ToString(Newtonsoft.Json.Formatting.None) ?? "null");
            // Invoke the completion callback
            completed.Invoke();
        }
    }
}
