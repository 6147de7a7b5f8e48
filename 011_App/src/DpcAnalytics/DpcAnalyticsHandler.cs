/*
 * Takes DPC analytics payloads as JSON text, reads their event type and turns each one into events
 * for the Yarkon reporter. Write deserializes only the base message to choose a branch, and the
 * policy or query handler then deserializes the same text again into its own result type. Policy
 * results become a metric, a start event, and either an end event or a non-compliant error sent
 * through the optional DPC invoker. Query results become an osquery event whose rule type is
 * mapped to a display label from an embedded JSON resource loaded once in the constructor.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.EventReporters;
using BundleQueries;
using Diagnostics.Writers;
using DpcErrorReporting;
using EventReporting4;
using ExecutionResults;
using Messages;

namespace DpcAnalytics
{
    public class DpcAnalyticsHandler : ILogWriter
    {
        private static readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        private readonly YarkonEventReporter _eventReporter;
        private readonly IDpcEventReporter? _dpcInvoker;
        /// <summary>
        /// Parsed embedded resource. LoadReadableTypes returns an empty JObject rather than null
        /// when it fails, so label lookups then fall back to the raw type.
        /// </summary>
        private readonly JObject _readableTypes;

        public DpcAnalyticsHandler(YarkonEventReporter eventReporter, IDpcEventReporter? dpcInvoker)
        {
            _eventReporter = eventReporter;
            _dpcInvoker = dpcInvoker;
            // The resource is loaded once per handler instance; if it fails to load, it is not
            // loaded again later.
            _readableTypes = LoadReadableTypes();
        }

        public void Write(string result)
        {
            _log.Info("[DPCAnalytics] Received DPC_ANALYTICS event");

            // Empty or whitespace-only text stops here with an "invalidResultData" failure event,
            // before any JSON parsing.
            if (string.IsNullOrWhiteSpace(result))
            {
                _log.Warn("[DPCAnalytics] Received empty analytics event data");
                _eventReporter?.ReportEvent(ReportingEvent.BuilDPCFailureEvent("invalidResultData"));
                return;
            }

            EventMessageBase? eventData;
            try
            {
                eventData = JsonConvert.DeserializeObject<EventMessageBase>(result);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[DPCAnalytics] Failed to deserialize analytics payload");
                _eventReporter?.ReportEvent(ReportingEvent.BuilDPCFailureEvent("invalidResultJson"));
                return;
            }

            // Matching ignores case, so "Policy" and "QUERY" take the same branches. A payload
            // that deserializes to null, or one with no EventType, falls to the default case and
            // is reported as "missingEventData".
            switch (eventData?.EventType?.ToLowerInvariant())
            {
                case "policy":
                    // The raw string is passed on rather than eventData, because each handler
                    // reads fields that exist only on its own result type.
                    HandlePolicyEvent(result);
                    break;
                case "query":
                    HandleQueryEvent(result);
                    break;
                default:
                    _log.Warn("[DPCAnalytics] Unknown analytics event type: {EventType}", eventData?.EventType);
                    _eventReporter?.ReportEvent(ReportingEvent.BuilDPCFailureEvent("missingEventData"));
                    break;
            }
        }

        private void HandlePolicyEvent(string result)
        {
            try
            {
                var policyEvent = JsonConvert.DeserializeObject<ExecutionResult>(result);
                if (policyEvent == null)
                {
                    _log.Warn("[DPCAnalytics] Failed to parse DPC policy analytics event");
                    _eventReporter?.ReportEvent(ReportingEvent.BuilDPCFailureEvent("invalidPolicyJSON"));
                    return;
                }

                _eventReporter?.ReportEvent(ReportingEvent.BuildMetricDcpOsquery(
                    policyEvent.TotalExecutionTime,
                    policyEvent.Status,
                    policyEvent.Output));

                // The start time is back-dated by the execution time. With TotalExecutionTime 1500
                // and now at 12:00:00.000 UTC, start is 11:59:58.500, so the pair spans the run as
                // if it ended on receipt.
                var now = DateTime.UtcNow;
                var start = now.AddMilliseconds(-(long)policyEvent.TotalExecutionTime);

                _log.Info("[DPCAnalytics] Reporting execute-policy pair - duration={Duration}ms, status={Status}",
                    policyEvent.TotalExecutionTime,
                    policyEvent.Status);

                _eventReporter?.ReportEvent(ReportingEventV2.BuildExecuteDPCPolicyStartEvent(start));

                // A successful status closes the pair with an end event. A failed one sends no end
                // event and reports NON_COMPLIANT through the invoker instead, and nothing is sent
                // when the invoker is null.
                if (policyEvent.Status)
                {
                    _eventReporter?.ReportEvent(ReportingEventV2.BuildExecuteDPCPolicyEndEvent(now));
                }
                else
                {
                    _dpcInvoker?.ReportDpcError(DpcError.NON_COMPLIANT, "NON_COMPLIANT", now);
                }
            }
            catch (Exception ex)
            {
                // Exceptions in this handler are only logged; no failure event is reported for
                // them.
                _log.Error(ex, "[DPCAnalytics] Error processing DPC policy analytics event");
            }
        }

        private void HandleQueryEvent(string result)
        {
            try
            {
                var queryEvent = JsonConvert.DeserializeObject<BundleQueryResult>(result);
                if (queryEvent == null)
                {
                    _log.Warn("[DPCAnalytics] Failed to parse DPC query analytics event");
                    // This uses the same "invalidResultJson" code as a failed base deserialization
                    // in Write, so the two cases are not told apart in reporting.
                    _eventReporter?.ReportEvent(ReportingEvent.BuilDPCFailureEvent("invalidResultJson"));
                    return;
                }

                var typeName = ResolveLabel(queryEvent.BundleType);
                // A null Output becomes an empty string, and ["a","b"] becomes "a, b".
                var ruleResults = string.Join(", ", queryEvent.Output ?? Array.Empty<string>());

                _eventReporter?.ReportEvent(ReportingEvent.BuildDpcOsquery(
                    typeName,
                    queryEvent.Query,
                    queryEvent.Status,
                    ruleResults,
                    queryEvent.ExecutionTime));

                _log.Info("[DPCAnalytics] Query analytics event published to Yarkon");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[DPCAnalytics] Error processing DPC query analytics event");
            }
        }

        /// <summary>
        /// Maps a DPC rule type string to its display label from the embedded readable types resource.
        /// Falls back to the raw type string when no label is found.
        /// </summary>
        private string ResolveLabel(string type)
        {
            try
            {
                if (_readableTypes == null)
                    return type;

                // Walks dpc.form.ruleTypes[type].label, and each null-conditional step turns a
                // missing level into null. For example, with no ruleTypes entry for "usb", the
                // result is "usb".
                return _readableTypes["dpc"]?["form"]?["ruleTypes"]?[type]?["label"]?.ToString() ?? type;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[DPCAnalytics] Error resolving label for type '{Type}'", type);
                return type;
            }
        }

        private static JObject LoadReadableTypes()
        {
            try
            {
                // The resource is looked up by a fixed name in the executing assembly.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DorlaTor.Service.devices.json"))
                {
                    if (stream == null)
                    {
                        _log.Error("[DPCAnalytics] Readable types resource not found: {Resource}", "DorlaTor.Service.devices.json");
                        return new JObject();
                    }

                    using (var reader = new StreamReader(stream))
                    {
                        // Invalid JSON throws here, and the catch below then returns an empty
                        // object.
                        return JObject.Parse(reader.ReadToEnd());
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[DPCAnalytics] Error loading readable types resource");
                return new JObject();
            }
        }
    }
}
