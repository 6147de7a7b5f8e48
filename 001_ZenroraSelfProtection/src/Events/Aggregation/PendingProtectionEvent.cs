using System;
using Cphsmon.Api.Model;

namespace Zenrora.SelfProtection.Events.Aggregation
{
    /// <summary>
    /// A routed kernel event together with its correlation id, type and the
    /// target and calling process paths.
    /// </summary>
    public class PendingProtectionEvent
    {
        public Guid CorrelationId { get; set; }

        public ProtectionEventType EventType { get; set; }

        public ProtectionEventBase Event { get; set; }

        public string TargetPath { get; set; }

        public string CallingProcessPath { get; set; }
    }
}
