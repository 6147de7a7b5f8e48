/*
 * Receives callbacks from the SWG engine. PostMessage maps a numeric priority to a level on the
 * "swg" logger. OnTrafficEvent turns selected threat notifications into analytics traffic events,
 * and NotifyMessage applies a JSON firewall payload to netfilter inspect ports and host rules.
 * OnTrafficEvent first picks an action type from the threat type and flags, returning early for
 * combinations it does not handle. It then uses the parsed URL, categories and key=value data to
 * build a report with one of two builders, chosen by action type. NotifyMessage logs and ignores
 * any payload that fails to apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ComAutomation.Sinks;
using ComMessaging;
using FirewallConfigModels;
using FirewallModels;
using SwgInterop;
using ChinaProbeResults;
using Netfilter.Firewall;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Agent.Analytics;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using ApplyResult = global::SwgCallbacks.SwgEventCodes;
using FirewallRule = FirewallModels.FirewallRule;


namespace SwgCallbacks
{
    public class SwgCallbackHandler : IComMessenger, ISwgLogSink, IComAutomationSink
    {
        private static readonly NLog.Logger logger = LogManager.GetLogger("swg");

        private readonly YarkonEventReporter eventReporter;

        public SwgCallbackHandler(YarkonEventReporter eventReporter)
        {
            this.eventReporter = eventReporter;
        }

        public void PostMessage(string message, uint priority)
        {
            // Priorities other than Info, Error and Warn, including any unknown number, are logged
            // at Trace.
            switch ((ApplyResult.LogPriority)priority)
            {
                case ApplyResult.LogPriority.Info:
                    logger.Info(message);
                    break;
                case ApplyResult.LogPriority.Error:
                    logger.Error(message);
                    break;
                case ApplyResult.LogPriority.Warn:
                    logger.Warn(message);
                    break;
                default:
                    logger.Trace(message);
                    break;
            }
        }

        public void OnTrafficEvent(string url, uint sourceIp, uint destinationIp, string categories, string policyName, string ruleName, int threatType, int flags, string additionalEventData)
        {
            Uri uri = null;
            if (!url.IsNullOrEmpty())
            {
                try
                {
                    // A URL that Uri rejects is logged and leaves uri null, so host, path and
                    // query fall back to "No information" below.
                    uri = new Uri(url);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Fail to creat uri, Exception " + ex.Message + ", urlProcessed: " + url);
                }
            }
            string hostAndPath = "No information";
            if (uri != null && uri.Host != null && uri.LocalPath != null)
            {
                hostAndPath = uri.Host + uri.LocalPath;
            }
            // IPAddress(long) reads the value in network byte order from memory, so on a
            // little-endian machine its lowest byte becomes the first octet: 0x0100007F gives
            // 127.0.0.1.
            IPAddress destinationAddress = new IPAddress(destinationIp);
            IPAddress sourceAddress = new IPAddress(sourceIp);
            ApplyResult.ThreatTypes threat = (ApplyResult.ThreatTypes)threatType;
            ApplyResult.FlagsRaised raisedFlags = (ApplyResult.FlagsRaised)flags;
            // Keeps the enum default only on paths that return early; every case that continues
            // assigns an action type.
            SnowplowTrafficActionType snowplowTrafficActionType = default;
            Dictionary<string, string> eventData = new Dictionary<string, string>();
            switch (threat)
            {

                case ApplyResult.ThreatTypes.Pua:
                    // Equality, not a bit test: a PUA event is reported only when the flags are
                    // exactly AVP_FLAGS_MODIFIED, so that flag combined with any other is dropped.
                    if (raisedFlags != ApplyResult.FlagsRaised.AVP_FLAGS_MODIFIED)
                    {
                        return;
                    }
                    eventData = ParseAdditionalEventData(additionalEventData);
                    snowplowTrafficActionType = SnowplowTrafficActionType.MalwareShadowCalculated;
                    break;
                case ApplyResult.ThreatTypes.FileScanner:
                    // File-scanner events are always reported. A fully downloaded file upgrades
                    // the action to payload blocked, while the post-scan flag only adds a log line
                    // and keeps the virus-scan action.
                    snowplowTrafficActionType = SnowplowTrafficActionType.MalwareVirusScan;
                    eventData = ParseAdditionalEventData(additionalEventData);
                    string infectionName = string.Empty;
                    if (eventData.ContainsKey("infectionName"))
                    {
                        infectionName = eventData["infectionName"];
                    }
                    switch (raisedFlags)
                    {
                        case ApplyResult.FlagsRaised.AVP_FLAGS_FILE_FULLY_DOWNLOADED:
                            logger.Info("Malicious payload was blocked: " + infectionName);
                            snowplowTrafficActionType = SnowplowTrafficActionType.MalwarePayloadBlocked;
                            break;
                        case ApplyResult.FlagsRaised.AVP_FLAGS_REQUIRES_POST_SCAN:
                            logger.Info("Large file is being scanned for malware: " + infectionName);
                            break;
                    }
                    break;
                case ApplyResult.ThreatTypes.ProviderNotResponding:
                    // Reported with no flag check and no additional data.
                    snowplowTrafficActionType = SnowplowTrafficActionType.MalwareProtectionNotResponding;
                    break;
                case ApplyResult.ThreatTypes.DeviceQueueFull:
                    // Only these two flag values are reported, mapping to skip and drop; any other
                    // flag discards the event.
                    switch (raisedFlags)
                    {
                        case ApplyResult.FlagsRaised.AVP_FLAGS_ERROR_SENDING_HEADER:
                            snowplowTrafficActionType = SnowplowTrafficActionType.MalwareDeviceQueueFullSkip;
                            break;
                        case ApplyResult.FlagsRaised.AVP_FLAGS_ERROR_SENDING_UNSPECIFIED:
                            snowplowTrafficActionType = SnowplowTrafficActionType.MalwareDeviceQueueFullDrop;
                            break;
                        default:
                            return;
                    }
                    break;

                default:
                    return;
            }
            string[] categoryList = null;
            if (!categories.IsNullOrEmpty())
            {
                // Quotes are stripped and empty pieces removed: "ads";"news"; gives ads and news.
                // With no categories the list stays null.
                categoryList = categories.Replace("\"", string.Empty).Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToArray();
            }
            // Virus-scan and not-responding events go to the general builder with policy and rule
            // names. The other four go to the malware-protection builder with the parsed key=value
            // data instead, which is empty for queue-full events.
            switch (snowplowTrafficActionType)
            {
                case SnowplowTrafficActionType.MalwareVirusScan:
                case SnowplowTrafficActionType.MalwareProtectionNotResponding:
                    eventReporter.ReportEvent(ReportingEvent.BuildTrafficEvent(url, uri?.Host ?? "No information", hostAndPath, uri?.Query ?? "No information", sourceAddress.ToString(), destinationAddress.ToString(), snowplowTrafficActionType, categoryList, policyName, ruleName));
                    break;
                case SnowplowTrafficActionType.MalwarePayloadBlocked:
                case SnowplowTrafficActionType.MalwareShadowCalculated:
                case SnowplowTrafficActionType.MalwareDeviceQueueFullSkip:
                case SnowplowTrafficActionType.MalwareDeviceQueueFullDrop:
                    eventReporter.ReportEvent(ReportingEvent.BuildTrafficMPEvent(snowplowTrafficActionType, url, uri?.Host ?? "No information", hostAndPath, uri?.Query ?? "No information", sourceAddress.ToString(), destinationAddress.ToString(), categoryList, eventData));
                    break;
            }
        }

        /// <summary>
        /// Parses semicolon-separated key=value pairs, trimming both sides: "a = 1;b=2" gives a→1
        /// and b→2. An entry that does not split into exactly two non-empty parts, such as "k=" or
        /// "a=b=c", is logged and skipped; "x==y" still yields x→y because empty parts are dropped.
        /// A repeated key makes Add throw, which propagates out of OnTrafficEvent.
        /// </summary>
        private Dictionary<string, string> ParseAdditionalEventData(string data)
        {
            if (data.IsNullOrEmpty())
            {
                return new Dictionary<string, string>();
            }
            Dictionary<string, string> parsedData = new Dictionary<string, string>();
            string[] pairs = data.Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string pair in pairs)
            {
                string[] keyAndValue = pair.Split(new char[1] { '=' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (keyAndValue.Length != 2)
                {
                    logger.Warn("Unexpected number of elements in additionalEventData entry." + $"Expected 2, received {keyAndValue.Length}. Failed item: {pair}, Original data: {data}");
                }
                else
                {
                    parsedData.Add(keyAndValue[0], keyAndValue[1]);
                }
            }
            return parsedData;
        }

        public void NotifyMessage(string message)
        {
            try
            {
                FirewallConfig config = JsonConvert.DeserializeObject<FirewallConfig>(message);
                // A payload of JSON null gives a null config, which is treated as no rules.
                var rules = config?.Rules ?? new List<FirewallRule>();
                var ports = GetInspectPorts(config);

                logger.Info($"onInterceptionRules: parsed {rules.Count} rule(s) -> {ports.Count} inspect TCP port(s)");

                // Ports are applied before host rules; if the second call throws, the first has
                // already taken effect.
                NetfilterRuleManager.SetSwgCustomHttpPorts(ports);
                NetfilterRuleManager.UpdateHostRules(rules);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "onInterceptionRules: failed to apply rules payload; ignoring update");
            }
        }

        /// <summary>
        /// Collects ports from rules whose action is inspect and whose protocol is tcp, both
        /// compared ignoring case. Each port string must parse as an unsigned 16-bit number, so
        /// "80-90" or "70000" is skipped, and duplicates are kept. The cast to short keeps the
        /// bits, so 65535 becomes -1 while 8080 stays 8080.
        /// </summary>
        internal static List<short> GetInspectPorts(FirewallConfig payload)
        {
            var ports = new List<short>();
            if (payload?.Rules == null)
            {
                return ports;
            }

            foreach (var rule in payload.Rules)
            {
                if (!string.Equals(rule.Action, "inspect", StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(rule.Protocol, "tcp", StringComparison.OrdinalIgnoreCase)) continue;
                if (rule.PortRange == null) continue;

                foreach (var p in rule.PortRange)
                {
                    if (ushort.TryParse(p, out var port))
                    {
                        ports.Add((short)port);
                    }
                }
            }

            return ports;
        }
    }
}
