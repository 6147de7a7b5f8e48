using DorlaTor.Core.EventReporter;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// Builders of the phase events ("agent|&lt;area&gt;|&lt;operation&gt;|start", "end", "failed",
    /// "start-single"): each carries the time the phase happened at and, for a failure, the error
    /// code and message (as ErrorExtractor gives them).
    /// </summary>
    public static class ReportingEventV2
    {
        private static ReportingEvent Build(string eventName, DateTime timestamp)
        {
            return new ReportingEvent { EventName = eventName, EventAction = "Agent", EventTime = timestamp };
        }

        private static void WithErrorPair(ReportingEvent evt, (string Code, string Message)? error)
        {
            if (error.HasValue)
            {
                evt.WithError(error.Value.Code, error.Value.Message);
            }
        }

        public static ReportingEvent BuildSettingsAlwaysOnStatusEvent(bool enabled, DateTime timestamp)
        {
            var evt = Build("agent|settings|always-on|status", timestamp);
            evt.Context["enabled"] = enabled;
            return evt;
        }

        public static ReportingEvent BuildPmLatencyInTunnelEvent(DateTime timestamp, Dictionary<string, object> measurements, string serverName, string country,
            string serverHostname, string deviceId, string networkId, string networkName)
        {
            var evt = BuildPmEvent("agent|pm|latency-in-tunnel|start-single", timestamp, measurements, networkId, networkName);
            evt.Context["server_name"] = serverName;
            evt.Context["country"] = country;
            evt.Context["server_hostname"] = serverHostname;
            evt.Context["device_id"] = deviceId;
            return evt;
        }

        public static ReportingEvent BuildPmLatencyOutTunnelEvent(DateTime timestamp, Dictionary<string, object> measurements, string networkId, string networkName)
        {
            return BuildPmEvent("agent|pm|latency-out-tunnel|start-single", timestamp, measurements, networkId, networkName);
        }

        public static ReportingEvent BuildPmOsPerfMetricsEvent(DateTime timestamp, Dictionary<string, object> metrics, string networkId, string networkName)
        {
            return BuildPmEvent("agent|pm|os-perf-metrics|start-single", timestamp, metrics, networkId, networkName);
        }

        private static ReportingEvent BuildPmEvent(string eventName, DateTime timestamp, Dictionary<string, object> values, string networkId, string networkName)
        {
            var evt = Build(eventName, timestamp);
            foreach (var pair in values ?? new Dictionary<string, object>())
            {
                evt.Context[pair.Key] = pair.Value;
            }

            evt.Context["networkID"] = networkId;
            evt.Context["networkName"] = networkName;
            return evt;
        }

        /// <summary>
        /// The configuration the agent runs with at a point of its life ("sdp" when the SDP channel
        /// authenticates), under a new transaction id that later events are tied to.
        /// </summary>
        public static ReportingEvent BuildConfigSnapshotEvent(DateTime utcEventTimestamp, string snapshotPoint, object clientConfig, object globalConfig,
            string sdpAddress, string sdpHostAddress, string gatewayRegionName = "", string gatewayCountryCode = "", string gatewayDnsServers = "",
            string staticIP = "", string protocol = "", string routingMode = "", bool dnsSerciceOn = false, bool useCustomDns = false,
            bool isCorrelationIdFromUserLogin = false, string splitTunnelingEnabledMode = "fullTunnel", long connectionId = 0L)
        {
            var evt = Build("agent|config|snapshot|start-single", utcEventTimestamp);
            evt.Context["transactionId"] = Guid.NewGuid().ToString();
            evt.Context["snapshot_point"] = snapshotPoint;
            evt.Context["client_config"] = clientConfig == null ? null : JsonConvert.SerializeObject(clientConfig);
            evt.Context["global_config"] = globalConfig == null ? null : JsonConvert.SerializeObject(globalConfig);
            evt.Context["sdp_address"] = sdpAddress;
            evt.Context["sdp_host_address"] = sdpHostAddress;
            evt.Context["gateway_region_name"] = gatewayRegionName;
            evt.Context["gateway_country_code"] = gatewayCountryCode;
            evt.Context["gateway_dns_servers"] = gatewayDnsServers;
            evt.Context["static_ip"] = staticIP;
            evt.Context["vpn_protocol"] = protocol;
            evt.Context["routing_mode"] = routingMode;
            evt.Context["dns_service_on"] = dnsSerciceOn;
            evt.Context["use_custom_dns"] = useCustomDns;
            evt.Context["is_correlation_id_from_user_login"] = isCorrelationIdFromUserLogin;
            evt.Context["split_tunneling_enabled_mode"] = splitTunnelingEnabledMode;
            evt.Context["connection_id"] = connectionId;
            return evt;
        }

        public static ReportingEvent BuildInitStartAgentAppStartEvent(DateTime timestamp)
        {
            return Build("agent|init|start-agent-app|start", timestamp);
        }

        public static ReportingEvent BuildInitStartAgentAppEndEvent(DateTime timestamp)
        {
            return Build("agent|init|start-agent-app|end", timestamp);
        }

        public static ReportingEvent BuildInitAgentWokenUpStartEvent(DateTime timestamp)
        {
            return Build("agent|init|agent-woken-up|start", timestamp);
        }

        public static ReportingEvent BuildInitAgentWokenUpEndEvent(DateTime timestamp)
        {
            return Build("agent|init|agent-woken-up|end", timestamp);
        }

        public static ReportingEvent BuildInitManualConnectStartSingleEvent(DateTime timestamp)
        {
            return Build("agent|init|manual-connect|start-single", timestamp);
        }

        public static ReportingEvent BuildInitInstallationIdInputsStartSingleEvent(DateTime timestamp, string machineName, object installationIdInputs)
        {
            var evt = Build("agent|init|installation-id-inputs|start-single", timestamp);
            evt.Context["machine_name"] = machineName;
            evt.Context["installation_id_inputs"] = installationIdInputs;
            return evt;
        }

        public static ReportingEvent BuildLoginDeviceRegisterStartEvent(DateTime timestamp)
        {
            return Build("agent|login|device-register|start", timestamp);
        }

        public static ReportingEvent BuildLoginDeviceRegisterEndEvent(DateTime timestamp)
        {
            return Build("agent|login|device-register|end", timestamp);
        }

        public static ReportingEvent BuildLoginDeviceRegisterFailedEvent(DateTime timestamp, (string Code, string Message)? error)
        {
            var evt = Build("agent|login|device-register|failed", timestamp);
            WithErrorPair(evt, error);
            return evt;
        }

        public static ReportingEvent BuildLoginP81WebClientLoginStartEvent(DateTime timestamp)
        {
            return Build("agent|login|web-client-login|start", timestamp);
        }

        public static ReportingEvent BuildLoginP81WebClientLoginEndEvent(DateTime timestamp)
        {
            return Build("agent|login|web-client-login|end", timestamp);
        }

        public static ReportingEvent BuildLoginP81WebClientLoginFailedEvent(DateTime timestamp, (string Code, string Message)? error)
        {
            var evt = Build("agent|login|web-client-login|failed", timestamp);
            WithErrorPair(evt, error);
            return evt;
        }

        public static ReportingEvent BuildLoginSilentSsoSucceededEvent(DateTime timestamp)
        {
            return Build("agent|login|silent-sso|end", timestamp);
        }

        public static ReportingEvent BuildLoginSilentSsoFailedEvent(DateTime timestamp, (string Code, string Message)? error)
        {
            var evt = Build("agent|login|silent-sso|failed", timestamp);
            WithErrorPair(evt, error);
            return evt;
        }

        public static ReportingEvent BuildSwgValidationStartEvent(DateTime timestamp)
        {
            return Build("agent|swg|validation|start", timestamp);
        }

        public static ReportingEvent BuildSwgValidationEndEvent(DateTime timestamp)
        {
            return Build("agent|swg|validation|end", timestamp);
        }

        public static ReportingEvent BuildSwgValidationFailedEvent(DateTime timestamp, (string Code, string Message)? error)
        {
            var evt = Build("agent|swg|validation|failed", timestamp);
            WithErrorPair(evt, error);
            return evt;
        }

        public static ReportingEvent BuildSwgRefreshStartEvent(DateTime timestamp)
        {
            return Build("agent|swg|refresh|start", timestamp);
        }

        public static ReportingEvent BuildSwgRefreshEndEvent(DateTime timestamp)
        {
            return Build("agent|swg|refresh|end", timestamp);
        }

        public static ReportingEvent BuildSwgRefreshFailedEvent(DateTime timestamp, (string Code, string Message)? error)
        {
            var evt = Build("agent|swg|refresh|failed", timestamp);
            WithErrorPair(evt, error);
            return evt;
        }

        public static ReportingEvent BuildGetDPCPolicyStartEvent(DateTime timestamp)
        {
            return Build("agent|dpc|get-dpc-policy|start", timestamp);
        }

        public static ReportingEvent BuildGetDPCPolicyEndEvent(DateTime timestamp)
        {
            return Build("agent|dpc|get-dpc-policy|end", timestamp);
        }

        public static ReportingEvent BuildGetDPCPolicyFailedEvent(DateTime timestamp, object dpcState, (string Code, string Message)? error)
        {
            var evt = Build("agent|dpc|get-dpc-policy|failed", timestamp);
            evt.Context["dpc_state"] = dpcState;
            WithErrorPair(evt, error);
            return evt;
        }

        public static ReportingEvent BuildExecuteDPCPolicyStartEvent(DateTime timestamp)
        {
            return Build("agent|dpc|execute-policy|start", timestamp);
        }

        public static ReportingEvent BuildExecuteDPCPolicyEndEvent(DateTime timestamp)
        {
            return Build("agent|dpc|execute-policy|end", timestamp);
        }

        public static ReportingEvent BuildExecuteDPCPolicyFailedEvent(DateTime timestamp, object outcomeType, (string Code, string Message)? error)
        {
            var evt = Build("agent|dpc|execute-policy|failed", timestamp);
            evt.Context["outcome_type"] = outcomeType;
            WithErrorPair(evt, error);
            return evt;
        }

        public static ReportingEvent BuildNetworkKillSwitchEnableStartEvent(DateTime timestamp)
        {
            return Build("agent|network|kill-switch-enable|start", timestamp);
        }

        public static ReportingEvent BuildNetworkKillSwitchEnableEndEvent(DateTime timestamp)
        {
            return Build("agent|network|kill-switch-enable|end", timestamp);
        }

        public static ReportingEvent BuildNetworkKillSwitchEnableFailedEvent(DateTime timestamp, (string Code, string Message)? error)
        {
            var evt = Build("agent|network|kill-switch-enable|failed", timestamp);
            WithErrorPair(evt, error);
            return evt;
        }

        public static ReportingEvent BuildNetworkKillSwitchDisableStartEvent(DateTime timestamp)
        {
            return Build("agent|network|kill-switch-disable|start", timestamp);
        }

        public static ReportingEvent BuildNetworkKillSwitchDisableEndEvent(DateTime timestamp)
        {
            return Build("agent|network|kill-switch-disable|end", timestamp);
        }

        public static ReportingEvent BuildNetworkKillSwitchDisableFailedEvent(DateTime timestamp, (string Code, string Message)? error)
        {
            var evt = Build("agent|network|kill-switch-disable|failed", timestamp);
            WithErrorPair(evt, error);
            return evt;
        }

        public static ReportingEvent BuildNetworkSplitIncludeStartEvent(DateTime timestamp)
        {
            return Build("agent|network|split-include|start", timestamp);
        }

        public static ReportingEvent BuildNetworkSplitIncludeEndEvent(DateTime timestamp)
        {
            return Build("agent|network|split-include|end", timestamp);
        }

        public static ReportingEvent BuildNetworkSplitIncludeFailedEvent(DateTime timestamp, (string Code, string Message)? error)
        {
            var evt = Build("agent|network|split-include|failed", timestamp);
            WithErrorPair(evt, error);
            return evt;
        }

        public static ReportingEvent BuildNetworkSplitExcludeStartEvent(DateTime timestamp)
        {
            return Build("agent|network|split-exclude|start", timestamp);
        }

        public static ReportingEvent BuildNetworkSplitExcludeEndEvent(DateTime timestamp)
        {
            return Build("agent|network|split-exclude|end", timestamp);
        }

        public static ReportingEvent BuildNetworkSplitExcludeFailedEvent(DateTime timestamp, (string Code, string Message)? error)
        {
            var evt = Build("agent|network|split-exclude|failed", timestamp);
            WithErrorPair(evt, error);
            return evt;
        }

        public static ReportingEvent BuildNetworkLanIsolationEnableStartEvent(DateTime timestamp, string macAddress, string ssid)
        {
            var evt = Build("agent|network|lan-isolation-enable|start", timestamp);
            evt.Context["mac_address"] = macAddress;
            evt.Context["ssid"] = ssid;
            return evt;
        }

        public static ReportingEvent BuildNetworkLanIsolationEnableEndEvent(DateTime timestamp, string macAddress, string ssid)
        {
            var evt = Build("agent|network|lan-isolation-enable|end", timestamp);
            evt.Context["mac_address"] = macAddress;
            evt.Context["ssid"] = ssid;
            return evt;
        }

        public static ReportingEvent BuildNetworkLanIsolationEnableFailedEvent(DateTime timestamp, (string Code, string Message)? error, string macAddress, string ssid)
        {
            var evt = Build("agent|network|lan-isolation-enable|failed", timestamp);
            WithErrorPair(evt, error);
            evt.Context["mac_address"] = macAddress;
            evt.Context["ssid"] = ssid;
            return evt;
        }

        public static ReportingEvent BuildNetworkLanIsolationDisableStartEvent(DateTime timestamp, string macAddress, string ssid)
        {
            var evt = Build("agent|network|lan-isolation-disable|start", timestamp);
            evt.Context["mac_address"] = macAddress;
            evt.Context["ssid"] = ssid;
            return evt;
        }

        public static ReportingEvent BuildNetworkLanIsolationDisableEndEvent(DateTime timestamp, string macAddress, string ssid)
        {
            var evt = Build("agent|network|lan-isolation-disable|end", timestamp);
            evt.Context["mac_address"] = macAddress;
            evt.Context["ssid"] = ssid;
            return evt;
        }

        public static ReportingEvent BuildNetworkLanIsolationDisableFailedEvent(DateTime timestamp, (string Code, string Message)? error, string macAddress, string ssid)
        {
            var evt = Build("agent|network|lan-isolation-disable|failed", timestamp);
            WithErrorPair(evt, error);
            evt.Context["mac_address"] = macAddress;
            evt.Context["ssid"] = ssid;
            return evt;
        }

        public static ReportingEvent BuildNetworkChangeStartEvent(DateTime timestamp, string macAddress, string ssid)
        {
            var evt = Build("agent|network|change|start", timestamp);
            evt.Context["mac_address"] = macAddress;
            evt.Context["ssid"] = ssid;
            return evt;
        }

        public static ReportingEvent BuildNetworkChangeEndEvent(DateTime timestamp, string macAddress, string ssid)
        {
            var evt = Build("agent|network|change|end", timestamp);
            evt.Context["mac_address"] = macAddress;
            evt.Context["ssid"] = ssid;
            return evt;
        }

        public static ReportingEvent BuildNetworkChangeFailedEvent(DateTime timestamp, (string Code, string Message)? error, string macAddress, string ssid)
        {
            var evt = Build("agent|network|change|failed", timestamp);
            WithErrorPair(evt, error);
            evt.Context["mac_address"] = macAddress;
            evt.Context["ssid"] = ssid;
            return evt;
        }

        public static ReportingEvent BuildNetworkStatusTrustedStartSingleEvent(DateTime timestamp, string networkIdentifier, object sessionInfo)
        {
            var evt = Build("agent|network|status-trusted|start-single", timestamp);
            evt.Context["network_identifier"] = networkIdentifier;
            evt.Context["session_info"] = sessionInfo;
            return evt;
        }

        public static ReportingEvent BuildNetworkStatusUntrustedStartSingleEvent(DateTime timestamp, string networkIdentifier, object sessionInfo)
        {
            var evt = Build("agent|network|status-untrusted|start-single", timestamp);
            evt.Context["network_identifier"] = networkIdentifier;
            evt.Context["session_info"] = sessionInfo;
            return evt;
        }

        public static ReportingEvent BuildWifiStatusConnectedStartSingleEvent(DateTime timestamp, string macAddress, string ssid)
        {
            var evt = Build("agent|wifi|status-connected|start-single", timestamp);
            evt.Context["mac_address"] = macAddress;
            evt.Context["ssid"] = ssid;
            return evt;
        }

        public static ReportingEvent BuildWifiStatusDisconnectedStartSingleEvent(DateTime timestamp, string macAddress, string ssid)
        {
            var evt = Build("agent|wifi|status-disconnected|start-single", timestamp);
            evt.Context["mac_address"] = macAddress;
            evt.Context["ssid"] = ssid;
            return evt;
        }

        public static ReportingEvent BuildWifiStatusSecuredStartSingleEvent(DateTime timestamp, string macAddress, string bssid)
        {
            var evt = Build("agent|wifi|status-secured|start-single", timestamp);
            evt.Context["mac_address"] = macAddress;
            evt.Context["bssid"] = bssid;
            return evt;
        }

        public static ReportingEvent BuildWifiStatusNotSecuredStartSingleEvent(DateTime timestamp, string macAddress, string bssid)
        {
            var evt = Build("agent|wifi|status-not-secured|start-single", timestamp);
            evt.Context["mac_address"] = macAddress;
            evt.Context["bssid"] = bssid;
            return evt;
        }

        public static ReportingEvent BuildWifiSecurityCheckStartEvent(DateTime timestamp, string macAddress, string bssid)
        {
            var evt = Build("agent|wifi|security-check|start", timestamp);
            evt.Context["mac_address"] = macAddress;
            evt.Context["bssid"] = bssid;
            return evt;
        }

        public static ReportingEvent BuildWifiSecurityCheckEndEvent(DateTime timestamp, string macAddress, string bssid)
        {
            var evt = Build("agent|wifi|security-check|end", timestamp);
            evt.Context["mac_address"] = macAddress;
            evt.Context["bssid"] = bssid;
            return evt;
        }

        public static ReportingEvent BuildWifiSecurityCheckFailedEvent(DateTime timestamp, (string Code, string Message)? error, string macAddress, string bssid)
        {
            var evt = Build("agent|wifi|security-check|failed", timestamp);
            WithErrorPair(evt, error);
            evt.Context["mac_address"] = macAddress;
            evt.Context["bssid"] = bssid;
            return evt;
        }

        public static ReportingEvent BuildLanStatusConnectedStartSingleEvent(DateTime timestamp, string macAddress, string ssid)
        {
            var evt = Build("agent|lan|status-connected|start-single", timestamp);
            evt.Context["mac_address"] = macAddress;
            evt.Context["ssid"] = ssid;
            return evt;
        }

        public static ReportingEvent BuildLanStatusDisconnectedStartSingleEvent(DateTime timestamp, string macAddress, string ssid)
        {
            var evt = Build("agent|lan|status-disconnected|start-single", timestamp);
            evt.Context["mac_address"] = macAddress;
            evt.Context["ssid"] = ssid;
            return evt;
        }

        public static ReportingEvent BuildDecisionNotConnectToGtwEvent(DateTime timestamp, object reason, object networkContext)
        {
            var evt = Build("agent|decision|not-connect-to-gtw|start-single", timestamp);
            evt.Context["reason"] = reason;
            evt.Context["network_context"] = networkContext;
            return evt;
        }

        public static ReportingEvent BuildSdpConnectFailedEvent(DateTime timestamp, object detail, (string Code, string Message)? error, object context)
        {
            var evt = Build("agent|sdp|connect|failed", timestamp);
            evt.Context["detail"] = detail;
            WithErrorPair(evt, error);
            evt.Context["context"] = context;
            return evt;
        }

        public static ReportingEvent BuildGtwConnectFailedEvent(DateTime timestamp, object gateway1, object gateway2, object gateway3, object gateway4, (string Code, string Message)? error)
        {
            var evt = Build("agent|gtw|connect|failed", timestamp);
            evt.Context["gateway1"] = gateway1;
            evt.Context["gateway2"] = gateway2;
            evt.Context["gateway3"] = gateway3;
            evt.Context["gateway4"] = gateway4;
            WithErrorPair(evt, error);
            return evt;
        }

        public static ReportingEvent BuildTunnelStatusFailedEvent(DateTime timestamp, (string Code, string Message)? error)
        {
            var evt = Build("agent|tunnel|status|failed", timestamp);
            WithErrorPair(evt, error);
            return evt;
        }

        public static ReportingEvent BuildRouterStatusFailedEvent(DateTime timestamp, object connectionType, (string Code, string Message)? error)
        {
            var evt = Build("agent|router|status|failed", timestamp);
            evt.Context["connection_type"] = connectionType;
            WithErrorPair(evt, error);
            return evt;
        }

        public static ReportingEvent BuildInternetStatusFailedEvent(DateTime timestamp, object connectionType, object detail, (string Code, string Message)? error)
        {
            var evt = Build("agent|internet|status|failed", timestamp);
            evt.Context["connection_type"] = connectionType;
            evt.Context["detail"] = detail;
            WithErrorPair(evt, error);
            return evt;
        }

        public static ReportingEvent BuildHealthStatusFailedEvent(DateTime timestamp, object checkType, string connectionState, object stateAge, (string Code, string Message)? error)
        {
            var evt = Build("agent|health|status|failed", timestamp);
            evt.Context["check_type"] = checkType;
            evt.Context["connection_state"] = connectionState;
            evt.Context["state_age"] = stateAge;
            WithErrorPair(evt, error);
            return evt;
        }

        public static ReportingEvent BuildChinaDetectionTriggeredEvent(DateTime timestamp, string trigger)
        {
            var evt = Build("agent|china|detection-triggered|start-single", timestamp);
            evt.Context["trigger"] = trigger;
            return evt;
        }

        public static ReportingEvent BuildChinaDetectedEvent(DateTime timestamp, object lookup, bool inChina, long elapsedMs)
        {
            var evt = Build("agent|china|detected|start-single", timestamp);
            evt.Context["lookup"] = lookup;
            evt.Context["in_china"] = inChina;
            evt.Context["elapsed_ms"] = elapsedMs;
            return evt;
        }

        public static ReportingEvent BuildChinaProbeFailedEvent(DateTime timestamp, object reason, long elapsedMs)
        {
            var evt = Build("agent|china|probe|failed", timestamp);
            evt.Context["reason"] = reason;
            evt.Context["elapsed_ms"] = elapsedMs;
            return evt;
        }

        public static ReportingEvent BuildChinaEnvSwitchedEvent(DateTime timestamp, object direction, object trigger, long elapsedMs, string fromEnvironment, string toEnvironment)
        {
            var evt = Build("agent|china|env-switched|start-single", timestamp);
            evt.Context["direction"] = direction;
            evt.Context["trigger"] = trigger;
            evt.Context["elapsed_ms"] = elapsedMs;
            evt.Context["from_environment"] = fromEnvironment;
            evt.Context["to_environment"] = toEnvironment;
            return evt;
        }

        public static ReportingEvent BuildChinaFireflyStoppedEvent(DateTime timestamp, object trigger)
        {
            var evt = Build("agent|china|firefly-stopped|start-single", timestamp);
            evt.Context["trigger"] = trigger;
            return evt;
        }

        public static ReportingEvent BuildChinaFireflyRestartedEvent(DateTime timestamp, string trigger)
        {
            var evt = Build("agent|china|firefly-restarted|start-single", timestamp);
            evt.Context["trigger"] = trigger;
            return evt;
        }

        public static ReportingEvent BuildChinaLicenseReceivedEvent(DateTime timestamp, bool licensed, bool changed)
        {
            var evt = Build("agent|china|license-received|start-single", timestamp);
            evt.Context["licensed"] = licensed;
            evt.Context["changed"] = changed;
            return evt;
        }
    }
}
