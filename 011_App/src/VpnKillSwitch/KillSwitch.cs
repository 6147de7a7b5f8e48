/*
 * Keeps a list of network-filter allow rules that restrict outbound traffic while a VPN connects,
 * and lifts them once the connection settles. SetHostAddress and SetSdpServerAddress store
 * endpoints used when rules are built. SubscribeToService hooks service events: a resolved VPN
 * address adds a rule, the Connecting states call ApplyVpnRules, and Connected or Disconnected
 * call RemoveRules, which may keep a smaller always-on set under a second id. The killSwitchRules
 * list records what was applied and is swapped out with Interlocked.Exchange. A static flag
 * guarded by a static lock pairs the start and end reporting events across apply and clear.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using DorlaTor.Core;
using DorlaTor.Core.EventReporters.Reporters;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.HW;
using DorlaTor.Core.Misc.Dns;
using DorlaTor.Core.Vpn;
using DorlaTor.Service;
using DorlaTor.Service.NetworkFiltering;
using DorlaTor.Service.Security;
using NLog;
using DorlaTor.Core.EventReporters;

namespace VpnKillSwitch
{
    /// <summary>
    /// Endpoint fields belong to each instance, but the started-reporting flag and its lock are
    /// static, so all instances share one reporting cycle and one lock.
    /// </summary>
    public class KillSwitch
    {
        /// <summary>
        /// Id given to the rules added while connecting; RemoveRules clears this id on every call
        /// that reaches the clear step.
        /// </summary>
        private const string KillSwitchId = "KillSwitch_1";
        /// <summary>
        /// Id given to the always-on rules kept after a disconnect; it is cleared only when
        /// RemoveRules runs without keeping them.
        /// </summary>
        private const string KillSwitchVpnId = "KillSwitch_2";

        private readonly static Logger log = LogManager.GetCurrentClassLogger();
        private IPAddress vpnServerAddress;
        private IPAddress sdpServerAddress;
        private IPAddress hostAddress;
        private IPAddress apiServerAddress;
        /// <summary>
        /// Its count decides whether RemoveRules does any clearing, and it is replaced wholesale
        /// rather than emptied in place.
        /// </summary>
        private List<INfRule> killSwitchRules;
        private bool killSwitchEnabled;
        private readonly Zenrora.SplitTunneling.ISplitTunnelingService _splitTunnelingService;
        private string vpnId;
        private readonly EventSink _reportingManager;
        /// <summary>
        /// Set when the enable-start event is sent and reset only after a successful clear, so each
        /// apply and clear pair reports one start and one disable-end.
        /// </summary>
        private static bool killSwitchStartedReporting;
        private static readonly object killSwitchStartedReportingLock = new object();

        public KillSwitch(Zenrora.SplitTunneling.ISplitTunnelingService splitTunnelingService, EventSink reportingManager)
        {
            killSwitchRules = new List<INfRule>();

            _splitTunnelingService = splitTunnelingService;
            _reportingManager = reportingManager;
        }

        /// <summary>
        /// On systems older than Windows 7 this reports off whatever SetEnabled stored.
        /// </summary>
        public bool IsEnabled()
        {
            if (!WinVersions.IsWin7OrHigher)
            {
                return false;
            }
            return killSwitchEnabled;
        }

        /// <summary>
        /// On older systems the call is ignored, so the stored flag keeps its previous value.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            if (!WinVersions.IsWin7OrHigher)
            {
                return;
            }
            killSwitchEnabled = enabled;
        }

        public bool IsLocalPrinterConnectionAllowed => true;

        public void SetSdpServerAddress(string addr)
        {
            log.Debug($"Set sdp server address = {addr}");
            // IPAddress.Parse throws on null or malformed text before the field is assigned.
            sdpServerAddress = IPAddress.Parse(addr);
        }

        /// <summary>
        /// Parses the host, tries to resolve the web API host to IPv4, and then applies outbound
        /// allow rules at once. Each call adds new rules even if rules for the same addresses were
        /// added earlier.
        /// </summary>
        public void SetHostAddress(string addr)
        {
            log.Debug($"Set host address = {addr}");
            hostAddress = IPAddress.Parse(addr);

            try
            {
                // A failed lookup only logs a warning, and apiServerAddress keeps its earlier
                // value, which may be null, in which case no api rule is added below.
                apiServerAddress = ResolveToIPv4(new Uri(ConfigurationManager.AppSettings["WebApi.Host"]).DnsSafeHost);
            }
            catch (Exception ex)
            {
                log.Warn(ex, $"Unable to resolve api address {ConfigurationManager.AppSettings["WebApi.Host"]}");
            }

            var hostRule = NfRule.Allow(hostAddress, 0, KillSwitchId, null,
                NfRuleLayerLevel.Application, NfRuleDirection.Outbound);

            INfRule apiRule = null;
            if (apiServerAddress != null)
            {
                apiRule = NfRule.Allow(apiServerAddress, 0, KillSwitchId, null,
                    NfRuleLayerLevel.Application, NfRuleDirection.Outbound);
            }
            
            var rulesToApply = new List<INfRule> { hostRule };
            if (apiRule != null)
            {
                // Inserting the API rule and then the host rule at index 0 leaves the host first.
                // For example, [v] becomes [api, v] and then [host, api, v].
                killSwitchRules.Insert(0, apiRule);
                rulesToApply.Add(apiRule);
            }
            killSwitchRules.Insert(0, hostRule);

            SecurityModule.ApplyRules(rulesToApply, true);
        }

        /// <summary>
        /// Holds the same lock as RemoveRules, so an apply and a clear cannot interleave.
        /// </summary>
        private void ApplyVpnRules()
        {
            lock (killSwitchStartedReportingLock)
            {
                // The start event is sent only once per cycle, even if Connecting fires several
                // times.
                if(!killSwitchStartedReporting)
                {
                    killSwitchStartedReporting = true;
                    _reportingManager.ReportEvent(ReportingEventV2.BuildNetworkKillSwitchEnableStartEvent(DateTime.UtcNow));
                }
                try
                {
                    var rules = new List<INfRule>();

                    // With no resolved VPN address, for example when split tunneling skipped the
                    // resolve handler, only the host and port 53 rules are built.
                    if (vpnServerAddress != null)
                    {
                        rules.Add(NfRule.Allow(vpnServerAddress, 0, KillSwitchId, null,
                            NfRuleLayerLevel.Application, NfRuleDirection.Outbound));
                        rules.Add(NfRule.Allow(vpnServerAddress, 80, KillSwitchId, null,
                            NfRuleLayerLevel.Application, NfRuleDirection.Both));
                    }

                    if (hostAddress != null)
                    {
                        rules.Add(NfRule.Allow(hostAddress, 0, KillSwitchId, null,
                            NfRuleLayerLevel.Application, NfRuleDirection.Outbound));
                    }
                    rules.Add(NfRule.Allow(null, 53, KillSwitchId, null,
                        NfRuleLayerLevel.Application, NfRuleDirection.Outbound));

                    // Prepended so these rules sit ahead of older entries in the record.
                    killSwitchRules.InsertRange(0, rules);

                    SecurityModule.ApplyRules(rules, true);

                    // This rule is appended, so it sits after the allow rules in the record, and
                    // it is applied with false rather than true.
                    IList<INfRule> VpnRules = GetVpnRules(KillSwitchId);
                    killSwitchRules.AddRange(VpnRules);


                    SecurityModule.ApplyRules(VpnRules, false);
                    _reportingManager.ReportEvent(ReportingEventV2.BuildNetworkKillSwitchEnableEndEvent(DateTime.UtcNow));
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Failed to enable Kill Switch rules");
                    _reportingManager.ReportEvent(ReportingEventV2.BuildNetworkKillSwitchEnableFailedEvent(DateTime.UtcNow, ErrorExtractor.Get(KillSwitchError.Enable)));
                    // After the failure event the exception is rethrown. Rules already recorded
                    // stay in the list, so the next RemoveRules still clears them.
                    throw;
                }
            }
        }

        public void SubscribeToService(IAlveDor service)
        {
            service.VpnServerAddressResolved += (args) =>
            {
                if (!IsEnabled())
                {
                    log.Info($"Skipped KillSwitch VpnServerAddressResolved handling since the KillSwitch is disabled");
                    return;
                }

                // When split tunneling is on and has settings, the address is not stored, so later
                // applies build no VPN-server rules.
                if (service.GetConnectOptions().SplitTunnelingEnabled &&
                    service.GetConnectOptions().HasSplitTunnelingSettings())
                {
                    log.Info($"Skipped KillSwitch VpnServerAddressResolved handling since Split Tunneling is enabled.");
                    return;
                }

                vpnServerAddress = args.ResolvedAddress();
                if(vpnServerAddress == null) 
                {
                    log.Warn($"Could not resolve vpn server ip address");
                    return;
                }
                var rule = NfRule.Allow(vpnServerAddress, 0, KillSwitchId, null,
                    NfRuleLayerLevel.Application, NfRuleDirection.Outbound);

                // Prepended and applied straight away, outside the lock used by apply and clear.
                killSwitchRules.Insert(0, rule);

                SecurityModule.ApplyRules(new List<INfRule> { rule }, true);
            };

            service.OnConnectionStateChanged += (sender, args) =>
            {
                if (!IsEnabled())
                {
                    log.Info($"Skipped KillSwitch OnConnectionStateChanged handling since the KillSwitch is disabled");
                    return;
                }

                if (service.GetConnectOptions().SplitTunnelingEnabled && service.GetConnectOptions().HasSplitTunnelingSettings())
                {
                    // Rules applied before split tunneling took effect are cleared completely,
                    // including any always-on rules.
                    if (killSwitchStartedReporting || killSwitchRules.Count > 0)
                    {
                        log.Info($"Cleaning up Kill Switch rules because kill switch rules were applied earlier, even though split tunnel is enabled.");
                        RemoveRules(false);
                    }
                    else
                    {
                        log.Info($"Skipped KillSwitch OnConnectionStateChanged handling since Split Tunneling is enabled.");
                    }
                    return;
                }

                // Each Connecting event adds a fresh rule set without clearing the earlier one.
                if (args.GetConnectionState()
                    .IsAnyOf(VPNConnectionState.Connecting, VPNConnectionState.ConnectingAfterDisconnect))
                {
                    log.Info("VPN is connecting - applying Kill Switch rules");

                    ApplyVpnRules();
                }

                if (args.GetConnectionState() == VPNConnectionState.Connected && IsEnabled())
                {
                    // On Connected every rule under both ids is cleared.
                    RemoveRules(false);
                }

                if (args.GetConnectionState() == VPNConnectionState.Connected && !IsEnabled())
                {
                    log.Info($"Skipping Kill Switch rules - since Kill Switch is disabled.");
                }

                if (args.GetConnectionState() == VPNConnectionState.Disconnected)
                {
                    // Always-on rules are kept only when the switch is enabled, AlwaysOnEnabled is
                    // true and the split-tunneling service reports no internet access. Example:
                    // enabled, always-on true and internet access true gives false, so everything
                    // is cleared.
                    var keepAlwaysOnRules = IsEnabled() && ServiceSettings.Instance.AlwaysOnEnabled.GetValueOrDefault();
                    if (keepAlwaysOnRules && _splitTunnelingService.HasInternetAccess())
                    {
                        keepAlwaysOnRules = false;
                    }

                    // The reported value is the raw setting, regardless of the kill switch state
                    // or internet access.
                    var alwaysOn = ServiceSettings.Instance.AlwaysOnEnabled.GetValueOrDefault();

                    _reportingManager.ReportEvent(ReportingEventV2.BuildSettingsAlwaysOnStatusEvent(alwaysOn, DateTime.UtcNow));

                    RemoveRules(keepAlwaysOnRules);
                }
            };

            var killSwitchRulesInit = service as IKillSwitchRulesInit;
            if (killSwitchRulesInit != null)
            {
                killSwitchRulesInit.TunInitialized += () =>
                {
                    // The atomic swap empties the record without taking the lock.
                    // SecurityModule.Filter gets the old list only when it held rules.
                    var rulesToRemove = 
                        Interlocked.Exchange(ref killSwitchRules, new List<INfRule>());

                    if (rulesToRemove.Count > 0)
                    {
                        log.Info("Removing current Kill Switch rules - to let OpenVPN adapter initialize connection.");

                        SecurityModule.Filter(rulesToRemove);
                    }
                };
            }
        }

        /// <summary>
        /// Clears both ids and keeps no always-on rules.
        /// </summary>
        public void DisableKillSwitchRules()
        {
            RemoveRules(false);
        }

        private static IList<INfRule> GetVpnRules(string ruleId)
        {
            return new List<INfRule>
            {
                NfRule.Allow(null, 0, ruleId)
            };
        }

        /// <summary>
        /// Returns the first IPv4 address from CustomDnsClient and skips other families. A result
        /// with only IPv6 addresses throws.
        /// </summary>
        private IPAddress ResolveToIPv4(string domain)
        {
            IPAddress address = null;

            try
            {
                foreach (var resolvedAddress in CustomDnsClient.Resolve(domain, null, 10000, false, true, true, true))
                {
                    if (resolvedAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    address = resolvedAddress;
                    break;
                }
            }
            catch (Exception)
            {
                // An exception during the lookup is rethrown only when no IPv4 address has been
                // found yet.
                if (address == null)
                {
                    throw;
                }
            }

            if (address == null)
            {
                throw new Exception("Unable to resolve to ipv4 address!");
            }

            return address;
        }

        /// <summary>
        /// When asked, builds an always-on set under KillSwitchVpnId. It holds outbound rules for
        /// the sdp, host and API addresses that are known, a both-direction port 80 rule with no
        /// address, and the GetVpnRules rule. It then swaps this set in as the record and clears
        /// the old ids.
        /// </summary>
        private void RemoveRules(bool keepAlwaysOnRules = false)
        {
            var alwaysOnRules = new List<INfRule>();

            if (keepAlwaysOnRules)
            {
                if (sdpServerAddress != null)
                {
                    alwaysOnRules.Add(NfRule.Allow(sdpServerAddress, 0, KillSwitchVpnId, null,
                        NfRuleLayerLevel.Application, NfRuleDirection.Outbound));
                }

                if (hostAddress != null)
                {
                    alwaysOnRules.Add(NfRule.Allow(hostAddress, 0, KillSwitchVpnId, null,
                        NfRuleLayerLevel.Application, NfRuleDirection.Outbound));
                }

                if (apiServerAddress != null)
                {
                    alwaysOnRules.Add(NfRule.Allow(apiServerAddress, 0, KillSwitchVpnId, null,
                        NfRuleLayerLevel.Application, NfRuleDirection.Outbound));
                }
                
                alwaysOnRules.Add(NfRule.Allow(null, 80, KillSwitchVpnId, null,
                    NfRuleLayerLevel.Application, NfRuleDirection.Both));

                alwaysOnRules.AddRange(GetVpnRules(KillSwitchVpnId));
            }

            lock (killSwitchStartedReportingLock)
            {
                // Nullify old rules
                var oldRules = 
                    Interlocked.Exchange(ref killSwitchRules, alwaysOnRules);

                if(keepAlwaysOnRules)
                {
                    // Applied before the clear. ClearRules then removes only KillSwitchId, so
                    // these rules survive.
                    SecurityModule.ApplyRules(alwaysOnRules, false);
                }

                // Returns early when nothing was recorded. Any always-on rules were already
                // applied above.
                if (oldRules.Count == 0) return;

                log.Info($"Removing Kill Switch rules. keepAlwaysOnRules:{keepAlwaysOnRules}");

                // Disable events are sent only when the switch is enabled and a start event is
                // pending.
                if (killSwitchEnabled && killSwitchStartedReporting)
                {
                    _reportingManager.ReportEvent(ReportingEventV2.BuildNetworkKillSwitchDisableStartEvent(DateTime.UtcNow));
                }

                try
                {
                    // Example: when keepAlwaysOnRules is true only KillSwitchId is cleared, and
                    // when it is false both ids are cleared.
                    SecurityModule.ClearRules(keepAlwaysOnRules
                        ? new[] { KillSwitchId }
                        : new[] { KillSwitchId, KillSwitchVpnId });
                    if (killSwitchEnabled && killSwitchStartedReporting)
                    {
                        killSwitchStartedReporting = false; // The rules were cleared so when applying again we want to report the start event again.
                        _reportingManager.ReportEvent(ReportingEventV2.BuildNetworkKillSwitchDisableEndEvent(DateTime.UtcNow));
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Failed to disable Kill Switch rules");
                    if (killSwitchEnabled && killSwitchStartedReporting)
                    {
                        _reportingManager.ReportEvent(ReportingEventV2.BuildNetworkKillSwitchDisableFailedEvent(DateTime.UtcNow, ErrorExtractor.Get(KillSwitchError.Disable)));
                    }
                    // On failure the flag stays set, so the next apply does not report a new start
                    // event.
                    throw;
                }
            }
        }
    }
}
