using System;
using Cphsmon.Api.Model;

namespace Zenrora.SelfProtection.Events
{
    /// <summary>
    /// Publishes self-protection events. Lives separately from
    /// <see cref="ISelfProtectionService"/> so consumers that only publish events
    /// do not also depend on the service lifecycle contract.
    /// </summary>
    public interface IEventsManager
    {
        /// <summary>
        /// Dispatches a security event for publishing.
        /// </summary>
        /// <param name="correlationId">
        /// Groups routed events that originate from the same kernel detection.
        /// </param>
        void ReportAntiTamperingEvent(Guid correlationId, ProtectionEventType eventType, ProtectionEventBase evt);
    }
}
