/*
 * Base for state handlers that holds the shared session context and a completion callback, which
 * Write implementations invoke to report their state.
 */
#pragma warning disable MD002
using System;
using Newtonsoft.Json.Linq;

namespace StateHandlers.Base
{
    public abstract class StateHandlerBase : JsonSettings.IJsonSettingsWriter
    {
        protected Action completed;

        protected Sessions.Context.SessionContext Context { get; set; }

        protected StateHandlerBase(Sessions.Context.SessionContext serviceRegistry, Action onConnectedCallback)
        {
            Context = serviceRegistry;
            // A null callback becomes a no-op, so subclasses can invoke completed without checking
            // for null.
            completed = onConnectedCallback ?? delegate { };
        }
        public abstract void Write(JObject data = null);
    }
}
