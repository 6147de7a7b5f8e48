/*
 * Builds one handler per DPC event kind and gives callers the one that matches a kind. The result
 * handler is also kept in its own field, so callers can subscribe to its results through
 * GetResultHandler; that same instance handles DPC_RESULT events. The analytics handler gets the
 * reporter and invoker passed to the constructor.
 */
using System.Collections.Generic;
using Diagnostics.Writers;
using DpcAnalytics;
using DpcErrorReporting;
using DpcEventSinks;
using DpcResultHandling;
using DpcStateChanges;
using EventReporting4;

namespace DpcEventRouting
{
    public class DpcEventRouter
    {
        private static readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();
        private readonly Dictionary<DpcEventSink.DpcEventKind, ILogWriter> _handlers;

        public DpcResultHandler GetResultHandler() => _resultHandler;
        private readonly DpcResultHandler _resultHandler;

        public DpcEventRouter(YarkonEventReporter eventReporter, IDpcEventReporter dpcInvoker)
        {
            _resultHandler = new DpcResultHandler();
            // The map is fixed at construction with three kinds and is never changed afterwards.
            _handlers = new Dictionary<DpcEventSink.DpcEventKind, ILogWriter>
            {
                [DpcEventSink.DpcEventKind.DPC_STATE_CHANGED] = new DpcStateChangedHandler(),
                [DpcEventSink.DpcEventKind.DPC_RESULT]        = _resultHandler,
                [DpcEventSink.DpcEventKind.DPC_ANALYTICS]     = new DpcAnalyticsHandler(eventReporter, dpcInvoker)
            };
        }

        /// <summary>
        /// A kind with no entry logs a warning and returns null, so callers must check for null
        /// before writing.
        /// </summary>
        public ILogWriter? GetHandler(DpcEventSink.DpcEventKind eventType)
        {
            if (_handlers.TryGetValue(eventType, out var handler))
                return handler;

            _log.Warn("[DPCEventHandlerFactory] No handler registered for event type {EventType}", eventType);
            return null;
        }
    }
}
