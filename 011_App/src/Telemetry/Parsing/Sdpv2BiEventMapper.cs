/*
 * Turns a JSON BI event payload into a ReportingEvent. The payload is parsed as a BiEnvelope, and
 * only the statistics category is accepted. Its message becomes a BiStatisticsMessage, whose type,
 * session and timestamp go into the event context. Chosen fields of the optional data object are
 * then copied over, some under new keys. A parse result that comes back null throws
 * EnvelopeException.
 */
using System;
using System.Collections.Generic;
using BiEventModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using DorlaTor.Core.EventReporter;

namespace Telemetry.Parsing
{
    public static class Sdpv2BiEventMapper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static ReportingEvent BuildBiEvent(string payload)
        {
            // A missing eventName or message makes Newtonsoft throw through Required.Always before
            // this check; null comes back for a JSON null payload.
            BiEnvelope? envelope = JsonConvert.DeserializeObject<BiEnvelope>(payload);
            if (envelope == null)
            {
                throw new EnvelopeException("[SDPv2] Failed to parse BI event envelope");
            }

            // Exact, case-sensitive comparison, so Statistics is rejected.
            if (envelope.EventName != "statistics")
            {
                throw new EnvelopeException("[SDPv2] Unknown BI event category: " + envelope.EventName);
            }

            BiStatisticsMessage? message = envelope.Message.ToObject<BiStatisticsMessage>();
            if (message == null)
            {
                throw new EnvelopeException("[SDPv2] Failed to parse BI statistics message");
            }

            _logger.Info("[SDPv2] BI statistics event type: {EventType}", message.eventType);

            // EventTime is the mapping time in UTC; the sender's own time goes into the context as
            // eventTimeV2.
            var reportingEvent = new ReportingEvent
            {
                Tag = "Sdpv2",
                EventName = "sdpv2|statistics",
                EventTime = DateTime.UtcNow
            };

            reportingEvent.Context["eventType"] = message.eventType;
            reportingEvent.Context["sessionId"] = message.sessionId;
            reportingEvent.Context["eventTimeV2"] = FormatTimestamp(message.eventTimeV2);

            // Keys absent from data are simply left out of the context.
            if (message.data != null)
            {
                // Stored under durationSinceConnectionRequestMs, as reason is stored under
                // disconnectReason below; the other keys keep their names.
                CopyDataField<int>(message.data, reportingEvent.Context, "sinceConnectionRequestMs", "durationSinceConnectionRequestMs");
                CopyDataField<int>(message.data, reportingEvent.Context, "connectionAttempts");
                CopyDataField<string>(message.data, reportingEvent.Context, "platform");
                CopyDataField<string>(message.data, reportingEvent.Context, "appVersion");
                CopyDataField<string>(message.data, reportingEvent.Context, "errorMessage");
                CopyDataField<string>(message.data, reportingEvent.Context, "reason", "disconnectReason");
            }

            return reportingEvent;
        }

        private static string FormatTimestamp(ulong eventTimeV2)
        {
            // The value is read as milliseconds since the Unix epoch; values outside the range
            // DateTimeOffset accepts throw ArgumentOutOfRangeException.
            DateTime dt = DateTimeOffset.FromUnixTimeMilliseconds((long)eventTimeV2).UtcDateTime;
            return dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        }

        private static void CopyDataField<T>(JObject data, Dictionary<string, object> context, string sdpv2Key)
        {
            JToken token = data[sdpv2Key];
            if (token != null)
            {
                context[sdpv2Key] = token.ToObject<T>();
            }
        }

        /// <summary>
        /// Same as the overload above, but the value goes under dorlaTorKey instead of the source
        /// key.
        /// </summary>
        private static void CopyDataField<T>(JObject data, Dictionary<string, object> context, string sdpv2Key, string dorlaTorKey)
        {
            JToken token = data[sdpv2Key];
            if (token != null)
            {
                context[dorlaTorKey] = token.ToObject<T>();
            }
        }
    }
}
