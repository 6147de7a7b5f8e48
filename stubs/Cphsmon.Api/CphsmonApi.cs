// Stands in for the self-protection driver client cphsmon-client.dll (Cphsmon.Api), which can't be had:
// only the members that 001_ZenroraSelfProtection and the agent's start-up call.
using System;
using Cphsmon.Api.Constants;
using Cphsmon.Api.Model;

namespace Cphsmon.Api
{
    /// <summary>
    /// Plain stand-in: no driver is loaded, every call succeeds and the configuration is accepted.
    /// No event is raised unless a caller raises one through <see cref="RaiseProtectionEvent"/>.
    /// </summary>
    public class CphsmonApi : ICphsmonApi
    {
        public CphsmonApi(string consumerName, string libraryPath)
        {
        }

        public event Action<DebugLogSeverity, string> OnDebugLogMessage;

        public event Action<ProtectionEventType, ProtectionEventBase> OnProtectionEvent;

        public bool Initialize() => true;

        public bool Start(SelfProtectionConfig config) => true;

        public bool Stop() => true;

        public bool Uninitialize() => true;

        /// <summary>
        /// Hands one event to the subscribers, as the driver does when it sees an access to a
        /// protected resource. The stand-in's only addition: tests use it in place of the driver.
        /// </summary>
        public void RaiseProtectionEvent(ProtectionEventType eventType, ProtectionEventBase evt)
            => OnProtectionEvent?.Invoke(eventType, evt);
    }
}
