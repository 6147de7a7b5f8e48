using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DorlaTor.Core.EventReporter
{
    /// <summary>
    /// One telemetry event: its name ("category|action|..."), time and the identity of the device,
    /// tenant, user and session it comes from, with the event's own values in <see cref="Context"/>.
    /// The reporter (011) fills the identity and sends it; the Build* methods make the events that
    /// the parts report. The values are plain (strings, numbers, lists) except where a reporter
    /// stores its own payload (the anti-tampering event).
    /// </summary>
    public class ReportingEvent
    {
        public string EventName { get; set; }

        // What the user or the agent did: the category the event was reported under.
        public string EventAction { get; set; }

        public string EventLabel { get; set; }

        public string Tag { get; set; }

        public DateTime EventTime { get; set; } = DateTime.UtcNow;

        public string TenantId { get; set; }

        public string UserId { get; set; }

        public string DeviceId { get; set; }

        public string SessionId { get; set; }

        public string PreviousSessionId { get; set; }

        public string EnvironmentName { get; set; }

        public string ServiceId { get; set; }

        public string OsUserSid { get; set; }

        public string OsUserName { get; set; }

        public bool TenantTokenBased { get; set; }

        // Set by the reporter once the event was checked against its schema, so a resent event is
        // not checked again.
        public bool SchemaValidationAttempted { get; set; }

        public Dictionary<string, object> Context { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// The event as the JSON that the HTTP collector takes.
        /// </summary>
        [JsonIgnore]
        public string JsonObject => JsonConvert.SerializeObject(this);

        public static ReportingEvent BuildEvent(string category, string eventName)
        {
            return new ReportingEvent { EventAction = category, EventName = eventName };
        }

        public static ReportingEvent BuildSettingsEvent(string category, string eventName)
        {
            return BuildEvent(category, eventName);
        }

        public static ReportingEvent BuildSettingsEvent(string category, string eventName, string key, object value)
        {
            return BuildEvent(category, eventName).WithContextParam(key, value);
        }

        public static ReportingEvent BuildSystemEvent(string eventName)
        {
            return BuildEvent("System", eventName);
        }

        public static ReportingEvent BuildNetworkEvent(string eventName, object networkId, string networkName, object protocol, object reason = null)
        {
            var evt = BuildEvent("Network", eventName)
                .WithContextParam("networkID", networkId?.ToString())
                .WithContextParam("networkName", networkName)
                .WithContextParam("vpn_protocol", protocol?.ToString());
            return reason == null ? evt : evt.WithContextParam("reason", reason.ToString());
        }

        public static ReportingEvent BuilDPCFailureEvent(string reason)
        {
            return BuildEvent("Dpc", "dpc|device_dpc_failed").WithError(reason, reason);
        }

        public static ReportingEvent BuildDpcOsquery(string checkLabel, object query, object status, string results, object executionTime)
        {
            return BuildEvent("Dpc", "dpc|osquery")
                .WithContextParam("check", checkLabel)
                .WithContextParam("query", query)
                .WithContextParam("status", status)
                .WithContextParam("results", results)
                .WithContextParam("execution_time", executionTime);
        }

        public static ReportingEvent BuildMetricDcpOsquery(object executionTime, object compliant, object output)
        {
            return BuildEvent("Dpc", "metric|dcp|osquery")
                .WithContextParam("execution_time", executionTime)
                .WithContextParam("compliant", compliant)
                .WithContextParam("output", output);
        }

        public static ReportingEvent BuildAwakeConnectTimeEvent(object completionTime)
        {
            return BuildEvent("Metric", "metric|awake|connect|completion_time").WithContextParam("completion_time", completionTime);
        }

        public static ReportingEvent BuildAwakeToConnectTimeEvent(object completionTime)
        {
            return BuildAwakeConnectTimeEvent(completionTime);
        }

        public static ReportingEvent BuildStartupToConnectionTimeEvent(object completionTime)
        {
            return BuildEvent("Metric", "metric|startup|connect|completion_time").WithContextParam("completion_time", completionTime);
        }

        public static ReportingEvent BuildConnectToDisconnectTimeEvent(object completionTime)
        {
            return BuildEvent("Metric", "metric|connect|disconnect|completion_time").WithContextParam("completion_time", completionTime);
        }

        public static ReportingEvent BuildFireflyEvent(string eventJson)
        {
            return BuildEvent("Traffic", "traffic|swg|firefly").WithContextParam("fireflyEventData", eventJson);
        }

        public static ReportingEvent BuildFireflyGenericEvent(string eventType, string initiator, string severity, int? errorCode, string flow,
            string dstIp, int? dstPort, string url, string userAgent, string httpVersion, string fireflyVersion)
        {
            return BuildEvent("Traffic", "firefly|generic_event")
                .WithContextParam("eventType", eventType)
                .WithContextParam("initiator", initiator)
                .WithContextParam("severity", severity)
                .WithContextParam("errorCode", errorCode)
                .WithContextParam("flow", flow)
                .WithContextParam("dstIp", dstIp)
                .WithContextParam("dstPort", dstPort)
                .WithContextParam("url", url)
                .WithContextParam("userAgent", userAgent)
                .WithContextParam("httpVersion", httpVersion)
                .WithContextParam("fireflyVersion", fireflyVersion);
        }

        public static ReportingEvent BuildSwgGenericEvent(Newtonsoft.Json.Linq.JObject eventJson)
        {
            return BuildEvent("Traffic", "swg|generic_event").WithContextParam("swgEventData", eventJson.ToString(Formatting.None));
        }

        public static ReportingEvent BuildHMErrorMessage(string incidentType, string failureReason, string errorCode, string errorMessage, string stackTrace)
        {
            return BuildEvent("HealthMonitor", "hm|error_message")
                .WithContextParam("incident_type", incidentType)
                .WithContextParam("failure_reason", failureReason)
                .WithErrorAndCallStack(errorCode, errorMessage, stackTrace);
        }

        public static ReportingEvent BuildIdleAutoLogout(double idleMinutes)
        {
            return BuildEvent("Workspace", "workspace|auto_logout")
                .WithContextParam("reason", "idle")
                .WithContextParam("idle_minutes", idleMinutes);
        }

        public static ReportingEvent BuildWorkspaceAutoLogout(object sessionLifetime)
        {
            return BuildEvent("Workspace", "workspace|auto_logout")
                .WithContextParam("reason", "session_expired")
                .WithContextParam("session_lifetime", sessionLifetime);
        }

        public static ReportingEvent BuildMtuDetectionFailedEvent(string reason, string protocol, int fallbackMtu, long durationMs, string gatewayIp = null, int? legacyProbeCount = null)
        {
            return BuildEvent("Network", "mtu|detection-failed")
                .WithContextParam("reason", reason)
                .WithContextParam("protocol", protocol)
                .WithContextParam("fallback_mtu", fallbackMtu)
                .WithContextParam("duration_ms", durationMs)
                .WithContextParam("gateway_ip", gatewayIp)
                .WithContextParam("legacy_probe_count", legacyProbeCount);
        }

        public static ReportingEvent BuildMtuValueUpdatedEvent(object newValue)
        {
            return BuildEvent("Network", "mtu|value-updated").WithContextParam("mtu", newValue);
        }

        public static ReportingEvent BuildNetfilterEventFailedToStart(string message)
        {
            return BuildEvent("Network", "netfilter|event_failed_to_start").WithError(string.Empty, message);
        }

        public static ReportingEvent BuildOnpConnectedToEnvironment(string macAddress, bool connected, string trustedBy, bool swgEnabled)
        {
            return BuildEvent("Network", "onp|connected_to_environment")
                .WithContextParam("mac_address", macAddress)
                .WithContextParam("connected", connected)
                .WithContextParam("trusted_by", trustedBy)
                .WithContextParam("swg_enabled", swgEnabled);
        }

        public static ReportingEvent BuildOnpSwgStatusChangeOnTrustedNetworkEvent(bool swgEnabled, bool success, string error, string networkType)
        {
            return BuildEvent("Network", "onp|swg_status_change_on_trusted_network")
                .WithContextParam("swg_enabled", swgEnabled)
                .WithContextParam("success", success)
                .WithContextParam("error", error)
                .WithContextParam("network_type", networkType);
        }

        public static ReportingEvent BuildTrustedNetworkHttpsServerEvent(object duration, bool success, bool validCert, string serverAddress)
        {
            return BuildEvent("Network", "network|trusted_network_https_server_check")
                .WithContextParam("duration", duration)
                .WithContextParam("success", success)
                .WithContextParam("valid_cert", validCert)
                .WithContextParam("server_address", serverAddress);
        }

        public static ReportingEvent BuildQuitAppEvent(bool userInitiated)
        {
            return BuildEvent("Click", "click|quit").WithContextParam("user_initiated", userInitiated);
        }

        public static ReportingEvent BuildResetFromMainTabEvent()
        {
            return BuildEvent("Click", "click|reset_from_main_tab");
        }

        public static ReportingEvent BuildResetFromSupportTabEvent()
        {
            return BuildEvent("Click", "click|reset_from_support_tab");
        }

        public static ReportingEvent BuildStartAgentAppEvent()
        {
            return BuildEvent("System", "start_agent_app");
        }

        public static ReportingEvent BuildStatisticsEnterEvent()
        {
            return BuildEvent("Statistics", "statistics|enter");
        }

        public static ReportingEvent BuildSdpv2ErrorEvent(string errorType, string errorDescription)
        {
            return BuildEvent("Sdp", "sdpv2|error").WithError(errorType, errorDescription);
        }

        public static ReportingEvent BuildSdpv2StatusEvent(string status)
        {
            return BuildEvent("Sdp", "sdpv2|status").WithContextParam("status", status);
        }

        public static ReportingEvent BuildSdpv2StatusEvent(string status, object value)
        {
            return BuildSdpv2StatusEvent(status).WithContextParam("value", value);
        }

        /// <summary>
        /// A URL-filter verdict on the malware scan of a download.
        /// </summary>
        public static ReportingEvent BuildTrafficEvent(string url, string domainName, string originalFullUrl, string urlParameters, string destinationIp,
            string sourceIp, SnowplowTrafficActionType action, string[] categories, string policyName, string ruleName)
        {
            string eventName = action == SnowplowTrafficActionType.MalwareProtectionNotResponding
                ? "traffic|swg|malware_protection|not_responding"
                : "traffic|swg|malware_protection|virus_scan";
            return BuildTraffic(eventName, action, url, domainName, originalFullUrl, urlParameters, destinationIp, sourceIp, categories)
                .WithContextParam("ruleId", policyName)
                .WithContextParam("ruleName", ruleName);
        }

        /// <summary>
        /// A malware-protection action on a download, with the scanner's own values.
        /// </summary>
        public static ReportingEvent BuildTrafficMPEvent(SnowplowTrafficActionType action, string url, string domainName, string originalFullUrl, string urlParameters,
            string destinationIp, string sourceIp, string[] categories, Dictionary<string, string> scanData)
        {
            string eventName = action == SnowplowTrafficActionType.MalwareDeviceQueueFullSkip || action == SnowplowTrafficActionType.MalwareDeviceQueueFullDrop
                ? "traffic|swg|malware_protection|scan_skipped"
                : "traffic|swg|malware_protection|infected_payload";
            var evt = BuildTraffic(eventName, action, url, domainName, originalFullUrl, urlParameters, destinationIp, sourceIp, categories);
            foreach (var pair in scanData ?? new Dictionary<string, string>())
            {
                evt.Context[pair.Key] = pair.Value;
            }

            return evt;
        }

        private static ReportingEvent BuildTraffic(string eventName, SnowplowTrafficActionType action, string url, string domainName, string originalFullUrl,
            string urlParameters, string destinationIp, string sourceIp, string[] categories)
        {
            return BuildEvent("Traffic", eventName)
                .WithContextParam("swgAction", action.ToString())
                .WithContextParam("url", url)
                .WithContextParam("domainName", domainName)
                .WithContextParam("originalFullURL", originalFullUrl)
                .WithContextParam("urlParameters", urlParameters)
                .WithContextParam("destinationIp", destinationIp)
                .WithContextParam("sourceIp", sourceIp)
                .WithContextParam("urlCategory", categories?.ToList());
        }

        // The phase events below are the same as ReportingEventV2's; older callers reach them here.
        public static ReportingEvent BuildInitStartAgentAppStartEvent(DateTime timestamp) => EventReporters.ReportingEventV2.BuildInitStartAgentAppStartEvent(timestamp);

        public static ReportingEvent BuildInitStartAgentAppEndEvent(DateTime timestamp) => EventReporters.ReportingEventV2.BuildInitStartAgentAppEndEvent(timestamp);

        public static ReportingEvent BuildInitAgentWokenUpStartEvent(DateTime timestamp) => EventReporters.ReportingEventV2.BuildInitAgentWokenUpStartEvent(timestamp);

        public static ReportingEvent BuildInitAgentWokenUpEndEvent(DateTime timestamp) => EventReporters.ReportingEventV2.BuildInitAgentWokenUpEndEvent(timestamp);

        public static ReportingEvent BuildLoginDeviceRegisterStartEvent(DateTime timestamp) => EventReporters.ReportingEventV2.BuildLoginDeviceRegisterStartEvent(timestamp);

        public static ReportingEvent BuildLoginDeviceRegisterEndEvent(DateTime timestamp) => EventReporters.ReportingEventV2.BuildLoginDeviceRegisterEndEvent(timestamp);

        public static ReportingEvent BuildLoginDeviceRegisterFailedEvent(DateTime timestamp) => EventReporters.ReportingEventV2.BuildLoginDeviceRegisterFailedEvent(timestamp, null);

        public static ReportingEvent BuildSwgValidationStartEvent(DateTime timestamp) => EventReporters.ReportingEventV2.BuildSwgValidationStartEvent(timestamp);

        public static ReportingEvent BuildSwgValidationEndEvent(DateTime timestamp) => EventReporters.ReportingEventV2.BuildSwgValidationEndEvent(timestamp);

        public static ReportingEvent BuildSwgValidationFailedEvent(DateTime timestamp) => EventReporters.ReportingEventV2.BuildSwgValidationFailedEvent(timestamp, null);
    }
}
