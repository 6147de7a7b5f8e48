#pragma warning disable MD002
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorlaTor.Core.EventReporter;
using Telemetry.Envelopes;
using Errors;
using System;
using System.Collections.Generic;
using SessionEvents;

namespace Telemetry.Parsing
{
    public static class BiEventParser
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Parses a BI envelope message and builds a ReportingEvent for statistics messages.
        /// </summary>
        /// <param name="message">The JSON message to parse.</param>
        /// <returns>A ReportingEvent containing the statistics data.</returns>
        /// <exception cref="SdpException">Thrown when the message cannot be parsed or is not a statistics event.</exception>
        public static ReportingEvent Parse(string message)
        {
            // Parse the envelope
            var envelope = JsonConvert.DeserializeObject<BiEnvelope>(message);
            // DeserializeObject returns null when the input is the JSON literal null or empty, so
            // this check is separate from the Required failures.
            if (envelope == null)
            {
                throw new SdpException("[SDPv2] Failed to parse BI event envelope");
            }

            // Validate that this is a statistics event
            if (envelope.EventName != "statistics")
            {
                // Only "statistics" is accepted, and the comparison is case-sensitive.
                throw new SdpException($"[SDPv2] Unknown BI event category: {envelope.EventName}");
            }

            // Parse the statistics message
            var statisticsMessage = envelope.Message.ToObject<SessionEvent>();
            // The envelope Message is guaranteed non-null by Required.Always, but ToObject can
            // still return null.
            if (statisticsMessage == null)
            {
                throw new SdpException("[SDPv2] Failed to parse BI statistics message");
            }

            Log.Info("[SDPv2] BI statistics event type: {EventType}", statisticsMessage.EventType);

            // Build the ReportingEvent
            var reportingEvent = new ReportingEvent
            {
                Tag = "Sdpv2",
                EventName = "sdpv2|statistics",
                EventTime = DateTime.UtcNow
            };

            // Add common properties
            reportingEvent.Context["eventType"] = statisticsMessage.EventType;
            reportingEvent.Context["sessionId"] = statisticsMessage.SessionId;
            // EventTime is Unix milliseconds. For example, 1000 becomes
            // "1970-01-01T00:00:01.000Z".
            reportingEvent.Context["eventTimeV2"] = ConvertUnixTimeMs(statisticsMessage.EventTime);

            // Add data-specific fields when present
            if (statisticsMessage.Data != null)
            {
                // This field is renamed in the output context. A value too large for int makes
                // ToObject throw.
                AddIfPresent<int>(statisticsMessage.Data, reportingEvent.Context,
                    "sinceConnectionRequestMs", "durationSinceConnectionRequestMs");
                AddIfPresent<int>(statisticsMessage.Data, reportingEvent.Context, "connectionAttempts");
                AddIfPresent<string>(statisticsMessage.Data, reportingEvent.Context, "platform");
                AddIfPresent<string>(statisticsMessage.Data, reportingEvent.Context, "appVersion");
                AddIfPresent<string>(statisticsMessage.Data, reportingEvent.Context, "errorMessage");
                // "reason" is stored under disconnectReason.
                AddIfPresent<string>(statisticsMessage.Data, reportingEvent.Context, "reason", "disconnectReason");
            }

            return reportingEvent;
        }

        /// <summary>
        /// Converts Unix timestamp (milliseconds) to ISO 8601 format
        /// </summary>
        /// <param name="timestampMs">Unix timestamp in milliseconds</param>
        /// <returns>ISO 8601 formatted string</returns>
        private static string ConvertUnixTimeMs(ulong timestampMs)
        {
            // Casting to long turns values above long.MaxValue negative. FromUnixTimeMilliseconds
            // throws for anything outside its supported range.
            DateTime epoch = DateTimeOffset.FromUnixTimeMilliseconds((long)timestampMs).UtcDateTime;
            // The literal 'Z' is valid because the value has already been converted to UTC.
            return epoch.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        }

        /// <summary>
        /// Helper method to add a field to context if it exists in data
        /// </summary>
        /// <typeparam name="T">Type of the field</typeparam>
        /// <param name="data">Source data object</param>
        /// <param name="context">Target context dictionary</param>
        /// <param name="fieldName">Field name to extract</param>
        /// <param name="contextKey">Key to use in context dictionary (defaults to fieldName)</param>
        private static void AddIfPresent<T>(JObject data, IDictionary<string, object> context, string fieldName, string contextKey = null)
        {
            // A key holding JSON null is present as a token, so it passes this check and converts
            // to the default of T.
            if (data[fieldName] != null)
            {
                context[contextKey ?? fieldName] = data[fieldName].ToObject<T>();
            }
        }
    }
}
