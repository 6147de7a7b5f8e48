/*
 * Handler that does nothing; the registry uses it for the Connecting state.
 */
#pragma warning disable MD002
using System;

namespace StateHandlers.Empty
{
    public class EmptyStateHandler : StateHandlers.Base.StateHandlerBase
    {
        public EmptyStateHandler(Sessions.Context.SessionContext serviceRegistry, Action onConnectedCallback) : base(serviceRegistry, onConnectedCallback)
        {
        }

        /// <summary>
        /// Write never invokes completed, so Connecting is never reported through the callback.
        /// </summary>
        public override void Write(Newtonsoft.Json.Linq.JObject data = null)
        {
        }
    }
}
