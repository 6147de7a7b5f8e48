/*
 * Builds and sends config-snapshot reporting events at three points: an explicit login call, a
 * gateway connection, and each SDP channel transition into Authenticated. Every path goes through
 * one private emitter. It refreshes the reporter's user profile, builds the event from the current
 * profile, global config, SDP addresses and session tracker, copies a transactionId into the
 * reporter's network name, and reports the event. The constructor subscribes to the SDP channel's
 * Transitioned event and Dispose removes that subscription, while an interlocked flag limits
 * SDP-triggered snapshots to one per authenticated period.
 */
using NLog;
using ProfileSync;
using DorlaTor.Agent.Analytics;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.Vpn;
using SessionTracking;
using System;
using System.Collections.Generic;
using System.Threading;

namespace SnapshotReporting
{
    public class ConfigSnapshotReporter : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly ISdpChannel<SdpChannelState> _sdpChannel;
        private readonly UserProfileManager _userProfileManager;
        private readonly GlobalConfigManager _globalConfigManager;
        private readonly YarkonEventReporter _eventReporter;
        private readonly ISessionTracker _sessionTracker;
        /// <summary>
        /// Holds 0 or 1 and changes only through Interlocked. 1 means an SDP snapshot was emitted
        /// for the current authenticated period and blocks more until the channel leaves
        /// Authenticated or the emit fails.
        /// </summary>
        private int _isStartSingleInFlightFlag;
        public ConfigSnapshotReporter(
            ISdpChannel<SdpChannelState> sdpChannel,
            UserProfileManager userProfileManager,
            GlobalConfigManager globalConfigManager,
            YarkonEventReporter eventReporter,
            ISessionTracker sessionTracker)
        {
            _sdpChannel = sdpChannel;
            _userProfileManager = userProfileManager;
            _globalConfigManager = globalConfigManager;
            _eventReporter = eventReporter;
            _sessionTracker = sessionTracker;

            // With no channel there is no subscription, so only login and connection snapshots can
            // be produced.
            if (_sdpChannel != null)
            {
                _sdpChannel.Transitioned += OnSdpChannelTransitioned;
            }
        }
        public void ReportLoginSnapshot()
        {
            EmitAgentConfigSnapshotStartSingleLoginEvent(snapshotPoint: "login");
        }
        /// <summary>
        /// A null state yields no event at all, whereas a null vpnConfig still emits with default
        /// values.
        /// </summary>
        public void ReportConnectionSnapshot(ServiceConnectionState serviceConnectionState, VPNConfigBase vpnConfig)
        {
            if (serviceConnectionState == null)
            {
                return;
            }

            // At most one of the two pattern matches succeeds; the other connection stays null, so
            // each field below falls through to the next source or to an empty string.
            WireGuardServiceConnection wireGuardConnection = null;
            if (serviceConnectionState is WireGuardServiceConnectionState wgState)
            {
                wireGuardConnection = wgState.Connection;
            }

            OpenVpnServiceConnection openVpnConnection = null;
            if (serviceConnectionState is OpenVpnServiceConnectionState ovpnState)
            {
                openVpnConnection = ovpnState.Connection;
            }

            var gw = serviceConnectionState.ServiceConnection;
            // staticIP prefers the WireGuard endpoint and then the OpenVPN gateway IP, and
            // protocol comes only from OpenVPN. dnsSerciceOn negates IsPublicNetwork and treats a
            // null config as public: a null config gives false, and IsPublicNetwork false gives
            // true.
            EmitAgentConfigSnapshotStartSingleLoginEvent(
                snapshotPoint: "gtw",
                gatewayRegionName: gw?.GatewayRegion?.Name ?? string.Empty,
                gatewayCountryCode: gw?.GatewayRegion?.CountryCode ?? string.Empty,
                gatewayDnsServers: gw?.GatewayDNS ?? string.Empty,
                staticIP: wireGuardConnection?.GatewayEndpoint ?? openVpnConnection?.GatewayIP ?? string.Empty,
                protocol: openVpnConnection?.Protocol ?? string.Empty,
                routingMode: serviceConnectionState.ServiceType ?? string.Empty,
                dnsSerciceOn: !(vpnConfig?.IsPublicNetwork ?? true),
                useCustomDns: vpnConfig?.CustomDnsEnabled ?? false,
                splitTunnelingEnabledMode: GetSplitTunnelMode(vpnConfig));
        }
        /// <summary>
        /// A null config, or SplitTunnelingEnabled not true, gives "fullTunnel". Enabled without
        /// exclusion gives "stInclusionMode", and enabled with exclusion gives "stExclusionMode".
        /// </summary>
        public static string GetSplitTunnelMode(VPNConfigBase vpnConfig)
        {
            if (vpnConfig?.SplitTunnelingEnabled != true)
            {
                return "fullTunnel";
            }

            if (!vpnConfig.SplitTunnelingExclusionMode)
            {
                return "stInclusionMode";
            }

            return "stExclusionMode";
        }
        private void OnSdpChannelTransitioned(object sender, (SdpChannelState from, SdpChannelState to) transition)
        {
            // Leaving Authenticated clears the flag so the next authentication can emit again.
            // Authenticated to Authenticated falls through and is stopped by the still-set flag.
            if (transition.from == SdpChannelState.Authenticated && transition.to != SdpChannelState.Authenticated)
            {
                Interlocked.Exchange(ref _isStartSingleInFlightFlag, 0);
                return;
            }

            if (transition.to != SdpChannelState.Authenticated)
            {
                return;
            }
            // Atomically claims the flag; if another call already holds it, this one returns
            // without emitting.
            if (Interlocked.CompareExchange(ref _isStartSingleInFlightFlag, 1, 0) != 0)
            {
                return;
            }

            bool started = EmitAgentConfigSnapshotStartSingleLoginEvent(snapshotPoint: "sdp");
            // A failed emit releases the flag, so a later transition into Authenticated retries
            // the snapshot.
            if (!started)
            {
                Interlocked.Exchange(ref _isStartSingleInFlightFlag, 0);
            }
        }
        /// <summary>
        /// The defaults describe a snapshot without a gateway: empty gateway fields, both DNS flags
        /// false and "fullTunnel". Returns true once the event is handed to the reporter, or false
        /// if any step threw; the exception is logged, not rethrown.
        /// </summary>
        private bool EmitAgentConfigSnapshotStartSingleLoginEvent(
            string snapshotPoint,
            string gatewayRegionName = "",
            string gatewayCountryCode = "",
            string gatewayDnsServers = "",
            string staticIP = "",
            string protocol = "",
            string routingMode = "",
            bool dnsSerciceOn = false,
            bool useCustomDns = false,
            string splitTunnelingEnabledMode = "fullTunnel")
        {
            try
            {
                _eventReporter.SetUserProfile(_userProfileManager?.GetCurrentUserProfile());

                var reportingEvent = ReportingEventV2.BuildConfigSnapshotEvent(
                           utcEventTimestamp: DateTime.UtcNow,
                           snapshotPoint,
                           _userProfileManager?.GetCurrentUserProfile(),
                           _globalConfigManager?.GlobalConfig,
                           _sdpChannel?.SdpAddress ?? string.Empty,
                           _sdpChannel?.Session?.HostAddress ?? string.Empty,
                           gatewayRegionName: gatewayRegionName,
                           gatewayCountryCode: gatewayCountryCode,
                           gatewayDnsServers: gatewayDnsServers,
                           staticIP: staticIP,
                           protocol: protocol,
                           routingMode: routingMode,
                           dnsSerciceOn: dnsSerciceOn,
                           useCustomDns: useCustomDns,
                           isCorrelationIdFromUserLogin: false,
                           splitTunnelingEnabledMode: splitTunnelingEnabledMode,
                           connectionId: _sessionTracker?.GetElapsedTicks() ?? 0L);

                // Only a dictionary context holding a string transactionId updates the reporter's
                // network name before reporting; any other shape leaves it unchanged.
                if (reportingEvent.Context is Dictionary<string, object> start_single_context &&
                    start_single_context.TryGetValue("transactionId", out var transactionIdRaw) &&
                    transactionIdRaw is string transactionIdString)
                {
                    _eventReporter.SetNetworkName(transactionIdString);
                }
                _eventReporter.ReportEvent(reportingEvent);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Failed to emit agent|config|snapshot|start-single (snapshotPoint={snapshotPoint}) event");
                return false;
            }
        }

        /// <summary>
        /// Unsubscribes the handler so later transitions no longer trigger snapshots through this
        /// instance.
        /// </summary>
        public void Dispose()
        {
            if (_sdpChannel != null)
            {
                _sdpChannel.Transitioned -= OnSdpChannelTransitioned;
            }
        }
    }
}
