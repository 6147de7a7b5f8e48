using System;
using Cphsmon.Api.Model;
using Zenrora.SelfProtection.Events.Models;

namespace Zenrora.SelfProtection.Events.Enrichers
{
    /// <summary>
    /// Decorates a typed <see cref="ProtectionEventBase"/> with context
    /// gathered on the device before the event is published.
    /// </summary>
    public interface IProtectionEventEnricher
    {
        /// <param name="correlationId">
        /// Passed through from
        /// <see cref="IEventsManager.ReportAntiTamperingEvent"/> unchanged.
        /// </param>
        EnrichedProtectionEvent Enrich(Guid correlationId, ProtectionEventBase evt);
    }
}
