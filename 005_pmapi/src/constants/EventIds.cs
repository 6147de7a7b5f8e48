using System;

namespace pm.api.constants
{
    /// <summary>
    /// Defines unique identifiers (GUIDs) for events used within the application's event handling system.
    /// </summary>
    /// <remarks>
    /// The EventIds class centralizes all event identification constants, making it easier to manage and
    /// reference events consistently across the codebase. Each GUID corresponds to a specific event type, allowing for
    /// reliable event tracking, logging, and subscription. This approach helps prevent magic strings and supports
    /// maintainability by providing a single source of truth for event identifiers.
    /// </remarks>
    public static class EventIds
    {
        /// <summary>
        /// These identifiers must match the ones the native library reports in IPmEvent.getEventId;
        /// they are compared by value in OnPmEvent handlers.
        /// </summary>
        public static readonly Guid PM_LATENCY_RESULT = new Guid("504D6576-7400-88AA-1001-AABB00112201");
        public static readonly Guid PM_OS_METRICS = new Guid("504D6576-7400-88AA-1001-AABB00112202");
        public static readonly Guid PM_MEASUREMENT_ERROR = new Guid("504D6576-7400-88AA-1001-AABB00112203");
    }
}
