/*
 * Receives JSON event text from native code as a UTF-8 string and turns it into reporting events
 * for the reporter supplied at construction. An eventType equal to "swg|generic_event", ignoring
 * case, sends the whole parsed object to BuildSwgGenericEvent. Any other type has ten named fields
 * extracted and passed, with the type, to BuildFireflyGenericEvent. Parse and reporting failures
 * are caught and logged with a truncated copy of the input instead of reaching the caller.
 */
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;


namespace BiServices
{
    internal sealed class FireflyEventParser : NativeStringComInterop.INativeStringSink
    {
        private static readonly NLog.Logger? logger = LogManager.GetCurrentClassLogger();

        private readonly EventReporting.EventReporterBase eventReporter;

        public FireflyEventParser(EventReporting.EventReporterBase eventReporter)
        {
            // A reporter is required because every parsed event is handed to it, so null fails at
            // construction rather than on the first callback.
            this.eventReporter = eventReporter ?? throw new ArgumentNullException("eventReporter");
        }

        public void SetUtf8Value([In][MarshalAs(UnmanagedType.LPUTF8Str)] string eventData)
        {
            // Parse the incoming raw firefly event JSON.
            try
            {
                JObject json = JObject.Parse(eventData);
                string eventType = json.Value<string>("eventType");
                if (string.Equals(eventType, "swg|generic_event", StringComparison.OrdinalIgnoreCase))
                {
                    eventReporter.ReportEvent(ReportingEvent.BuildSwgGenericEvent(json));
                    return;
                }
                string initiator = json.Value<string>("initiator");
                string severity = json.Value<string>("severity");
                // Value<T> yields null for a missing key, so absent fields reach the builder as
                // nulls. A present value that cannot convert, such as text in errorCode, throws
                // and lands in the catch.
                int? errorCode = json.Value<int?>("errorCode");
                string srcFlow = json.Value<string>("flow");
                string dstIp = json.Value<string>("dstIp");
                int? dstPort = json.Value<int?>("dstPort");
                string url = json.Value<string>("url");
                string userAgent = json.Value<string>("userAgent");
                string httpVersion = json.Value<string>("httpVersion");
                string fireflyVersion = json.Value<string>("fireflyVersion");
                eventReporter.ReportEvent(ReportingEvent.BuildFireflyGenericEvent(eventType, initiator, severity, errorCode, srcFlow, dstIp, dstPort, url, userAgent, httpVersion, fireflyVersion));
            }
            catch (Exception ex)
            {
                // Caps the logged input at 500 characters: an 800-character payload logs its first
                // 500 plus "...", while shorter or null data is logged as is.
                string truncatedEventData = ((eventData != null && eventData.Length > 500) ? (eventData.Substring(0, 500) + "...") : eventData);
                logger.Warn(ex, "Failed to parse firefly BI event. Raw eventData (truncated): {0}", new object[1] { truncatedEventData });
            }
        }
    }
}
