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
            this.eventReporter = eventReporter ?? throw new ArgumentNullException("eventReporter");
        }

        /// <summary>
        /// Generic SWG events are passed through whole; any other event is reduced to the fixed
        /// fields below, and missing fields become null.
        /// </summary>
        public void SetUtf8Value([In][MarshalAs(UnmanagedType.LPUTF8Str)] string eventData)
        {
            // Parse the incoming raw firefly event JSON.
            try
            {
                JObject json = JObject.Parse(eventData);
                string text = json.Value<string>("eventType");
                if (string.Equals(text, "swg|generic_event", StringComparison.OrdinalIgnoreCase))
                {
                    eventReporter.ReportEvent(ReportingEvent.BuildSwgGenericEvent(json));
                    return;
                }
                string text2 = json.Value<string>("initiator");
                string text3 = json.Value<string>("severity");
                int? num = json.Value<int?>("errorCode");
                string srcFlow = json.Value<string>("flow");
                string text4 = json.Value<string>("dstIp");
                int? num2 = json.Value<int?>("dstPort");
                string text5 = json.Value<string>("url");
                string text6 = json.Value<string>("userAgent");
                string text7 = json.Value<string>("httpVersion");
                string text8 = json.Value<string>("fireflyVersion");
                eventReporter.ReportEvent(ReportingEvent.BuildFireflyGenericEvent(text, text2, text3, num, srcFlow, text4, num2, text5, text6, text7, text8));
            }
            catch (Exception ex)
            {
                // The raw payload is cut to 500 characters plus "..." so one bad event cannot
                // flood the log.
                string text9 = ((eventData != null && eventData.Length > 500) ? (eventData.Substring(0, 500) + "...") : eventData);
                logger.Warn(ex, "Failed to parse firefly BI event. Raw eventData (truncated): {0}", new object[1] { text9 });
            }
        }
    }
}
