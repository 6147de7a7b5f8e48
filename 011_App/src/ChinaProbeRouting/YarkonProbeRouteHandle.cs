/*
 * Opens, for a probe, a scope that holds a firewall allowance for the configured endpoints and,
 * when the VPN is not Disconnected, host routes pinned through the route manager; it also accepts
 * or rejects the probe's TLS certificates against bundled roots. CreateProbeRoute picks a path by
 * connection state, passes endpoints through VerifyAndPin and PinFirewall, and returns either a
 * PinnedProbeScope committed with the usable endpoints or a failed scope carrying a reason string.
 * The scope records what it must undo, the firewall flag and the tracked route addresses, and
 * Dispose releases both once. Certificate checks run in a fixed order and stop at the first unmet
 * rule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using DeviceState;
using EndpointSources;
using Firewall;
using FirewallResults;
using Networking.Routes;
using NLog;
using ProbeEndpoints;
using ProbeRouteGuards;
using Profiles.Catalog;
using DorlaTor.Core.Vpn;
using VpnService;
using VpnStatusSnapshot;

namespace ChinaProbeRouting
{
    /// <summary>
    /// Opens scopes that keep the China probe endpoints reachable outside the tunnel: a firewall allowance
    /// for the endpoints and, while the VPN is not disconnected, pinned host routes out of the physical
    /// adapter. Disposing a scope releases the allowance and removes exactly the routes it created.
    /// </summary>
    public sealed class ChinaProbeRouter : ProbeRouteGuard
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly INetworkManager _routeManager;
        private readonly IVpnServiceHost _vpnSvc;
        private readonly EndpointSourceBase _endpointProvider;
        private readonly Firewall2 _firewall;
        private readonly IDeviceContextState _serviceContext;
        /// <summary>
        /// Last egress diagnostic signature; WarnOnConnectedEgress swaps it atomically so that an
        /// unchanged result is logged at Trace instead of Warn.
        /// </summary>
        private string _lastDegradationSignature = string.Empty;

        public ChinaProbeRouter(
            INetworkManager routeManager,
            IVpnServiceHost vpnSvc,
            EndpointSourceBase endpointProvider,
            Firewall2 firewall,
            IDeviceContextState serviceContext)
        {
            _routeManager = routeManager ?? throw new ArgumentNullException(nameof(routeManager));
            _vpnSvc = vpnSvc ?? throw new ArgumentNullException(nameof(vpnSvc));
            _endpointProvider = endpointProvider ?? throw new ArgumentNullException(nameof(endpointProvider));
            _firewall = firewall ?? throw new ArgumentNullException(nameof(firewall));
            _serviceContext = serviceContext ?? throw new ArgumentNullException(nameof(serviceContext));
        }

        /// <summary>
        /// Opens a scope that keeps the endpoint pool reachable for the probe. When no safe scope could be
        /// opened, a failed scope carrying the reason is returned.
        /// </summary>
        public IProfileCatalog CreateProbeRoute()
        {
            var endpoints = _endpointProvider.GetEndpoints();
            // An empty pool fails before any firewall or route state is touched, so nothing needs
            // undoing.
            if (endpoints.Count == 0)
            {
                Logger.Warn("China probe routing: no pinnable endpoints configured; failing closed");
                return PinnedProbeScope.CreateFailed("probe-route-unavailable");
            }

            // Captured before any firewall or route work, so the scope can tell whether the VPN state
            // changed during the pass.
            var baseline = _serviceContext.PeekPublicIpProbeState();

            // While Disconnected no routes are pinned: the scope only takes the firewall
            // allowance, keeps the baseline for RefreshProfiles, runs the diagnostic only after
            // the allowance succeeded, and commits the whole pool.
            if (_vpnSvc.CurrentConnectionState == VPNConnectionState.Disconnected)
            {
                var disconnected = new PinnedProbeScope(_routeManager, _firewall, _serviceContext, _vpnSvc,
                    baseline);
                try
                {
                    // After a partial apply PinFirewall has already marked the scope, so this
                    // Dispose closes that partial allowance before the failed scope is returned.
                    if (!PinFirewall(endpoints, disconnected))
                    {
                        disconnected.Dispose();
                        return PinnedProbeScope.CreateFailed("probe-firewall-unavailable");
                    }

                    WarnOnConnectedEgress(endpoints);
                    disconnected.Commit(endpoints);
                    return disconnected;
                }
                catch (Exception ex) { Logger.Warn(ex, "China probe routing: allowing the probe threw; failing closed"); disconnected.Dispose(); return PinnedProbeScope.CreateFailed("probe-firewall-unavailable"); }
            }

            // The cached physical gateway must still be valid, else a /32 would have no exit.
            if (!_routeManager.GetIsSecured() || _routeManager.GetLocalAddress() == null)
            {
                Logger.Info("China probe routing: no valid physical gateway; failing closed");
                return PinnedProbeScope.CreateFailed("probe-route-unavailable");
            }
            // This check and the gateway check above run before any scope exists, so failing here
            // leaves nothing to undo.
            if (_routeManager.IsTunnelActive())
            {
                Logger.Info("China probe routing: physical adapter changed since cache; failing closed");
                return PinnedProbeScope.CreateFailed("probe-route-unavailable");
            }

            // No baseline here: the VPN is up, so RefreshProfiles always reports false for this
            // scope.
            var scope = new PinnedProbeScope(_routeManager, _firewall, _serviceContext, _vpnSvc, null);
            try
            {
                // Each member is pinned and tested on its own and a failing one is only dropped,
                // e.g. a pool of four with one rejected commits three.
                var viable = new List<ProbeEndpoint>();
                foreach (var endpoint in endpoints)
                {
                    if (VerifyAndPin(endpoint.GetAddress(), scope))
                        viable.Add(endpoint);
                }

                if (viable.Count == 0)
                {
                    Logger.Warn("China probe routing: no pool member egresses the physical NIC; failing closed");
                    scope.Dispose();
                    return PinnedProbeScope.CreateFailed("probe-route-unavailable");
                }

                // The firewall is opened only for viable members, after pinning, so the allowance
                // never covers a dropped address; this inner catch reports a firewall throw as
                // probe-firewall-unavailable rather than the outer route reason.
                try
                {
                    if (!PinFirewall(viable, scope))
                    {
                        scope.Dispose();
                        return PinnedProbeScope.CreateFailed("probe-firewall-unavailable");
                    }
                }
                catch (Exception ex) { Logger.Warn(ex, "China probe routing: allowing the probe threw; failing closed"); scope.Dispose(); return PinnedProbeScope.CreateFailed("probe-firewall-unavailable"); }

                // Commit comes last, so GetIsLoaded stays false on every failure path above.
                scope.Commit(viable);
                return scope;
            }
            catch (Exception ex)
            {
                // Dispose removes any routes already tracked, because TrackPinnedAddress is called
                // as each pin succeeds, and closes the firewall if PinFirewall marked the scope.
                Logger.Warn(ex, "China probe routing: pinning threw; failing closed");
                scope.Dispose();
                return PinnedProbeScope.CreateFailed("probe-route-unavailable");
            }
        }

        /// <summary>
        /// Allows the endpoints through the firewall and tells the scope whether it has to release the
        /// allowance on disposal.
        /// </summary>
        private bool PinFirewall(IReadOnlyList<ProbeEndpoint> endpoints, PinnedProbeScope scope)
        {
            ApplyResult result;
            // The flag is set before rethrowing, so the caller's Dispose calls CloseScope even
            // though OpenScope's outcome is unknown.
            try { result = _firewall.OpenScope(endpoints); }
            catch { scope.SetFirewallRejected(true); throw; }

            // Only results that changed the firewall make the scope responsible for releasing it:
            // Applied sets the flag and returns true, PartiallyApplied sets it but returns false
            // so the caller disposes and closes, Unchanged returns true with nothing to release,
            // and any other result returns false with the flag cleared.
            scope.SetFirewallRejected(result == ApplyResult.Applied || result == ApplyResult.PartiallyApplied);
            if (result == ApplyResult.Unchanged || result == ApplyResult.Applied)
                return true;

            Logger.Warn("China probe routing: the probe is filtered and could not be allowed past the resident rules; failing closed");
            return false;
        }

        /// <summary>
        /// Pins a /32 for the address out the physical NIC unless one exists, and checks that it egresses
        /// the cached physical adapter. Returns <see langword="false"/> when it is not a usable member.
        /// </summary>
        private bool VerifyAndPin(IPAddress address, PinnedProbeScope scope)
        {
            // A true from IsLoopbackAddress counts as an existing pin and is not tracked, so
            // Dispose leaves it alone; otherwise a true from IsTrustedNetwork(address, true) makes
            // this scope the owner of that route.
            bool pinned = _routeManager.IsLoopbackAddress(address);
            if (!pinned && _routeManager.IsTrustedNetwork(address, true))
            {
                scope.TrackPinnedAddress(address);
                pinned = true;
            }

            if (!pinned)
            {
                Logger.Warn($"China probe routing: no physical-NIC pin for {address}; dropping it");
                return false;
            }

            // This check runs after the address is tracked, so an address dropped here still has
            // its route removed by Dispose.
            if (!_routeManager.IsPrivateAddress(address))
            {
                Logger.Warn($"China probe routing: {address} does not egress the cached physical adapter; dropping it");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Diagnostic only: while Disconnected and with a valid cached physical gateway, checks that each
        /// endpoint egresses the physical adapter. Bounded to one second; only logging is cut short.
        /// </summary>
        private void WarnOnConnectedEgress(IReadOnlyList<ProbeEndpoint> endpoints)
        {
            try
            {
                // Under these conditions the diagnostic is skipped entirely, logging nothing and
                // leaving the stored signature as it was.
                if (!_routeManager.GetIsSecured() || _routeManager.IsTunnelActive())
                    return;

                var offTunnel = new List<IPAddress>();
                var deadline = Stopwatch.StartNew();
                int checkedCount = 0;
                foreach (var endpoint in endpoints)
                {
                    // The deadline is checked before each lookup, so one slow lookup can run past
                    // a second; only the members after it are skipped, and checkedCount records
                    // how many were tried.
                    if (deadline.ElapsedMilliseconds > 1000)
                    {
                        Logger.Trace($"China probe routing: egress diagnostic stopped after {checkedCount}/{endpoints.Count} members ({deadline.ElapsedMilliseconds}ms); route lookups " +
                            "are retrying and this must not extend the scope");
                        break;
                    }
                    checkedCount++;
                    if (!_routeManager.IsPrivateAddress(endpoint.GetAddress()))
                        offTunnel.Add(endpoint.GetAddress());
                }

                // Count plus addresses, so a repeated result is logged at Warn only once.
                string signature = checkedCount + ":" + string.Join(",", offTunnel);
                // Exchange stores the new signature and returns the old one atomically; two passes
                // that each check 5 members and find the same two addresses A and B both produce
                // "5:A,B", so the second logs at Trace, while a pass cut short at another count
                // gives a new signature and a Warn.
                bool changed = Interlocked.Exchange(ref _lastDegradationSignature, signature) != signature;

                // The signature is stored even when every member passes, so a failure after a
                // clean pass counts as changed.
                if (offTunnel.Count == 0)
                    return;

                // At most eight addresses are listed; 11 off-tunnel members show the first eight
                // followed by " (+3 more)".
                int shown = Math.Min(offTunnel.Count, 8);
                string sample = string.Join(", ", offTunnel.GetRange(0, shown));
                string more = offTunnel.Count > 8 ? $" (+{offTunnel.Count - 8} more)" : string.Empty;
                string message = $"China probe routing: {offTunnel.Count}/{endpoints.Count} members do not egress the " +
                    $"cached physical adapter while Disconnected ({sample}{more}); the pass is " +
                    "proceeding, but this measurement may not be off-tunnel";
                if (changed)
                    Logger.Warn(message);
                else
                    Logger.Trace(message);
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed so the diagnostic cannot fail the pass.
                Logger.Warn(ex, "China probe routing: the egress diagnostic threw; ignoring it");
            }
        }

        /// <summary>One scope of pinned routes; disposal removes exactly the routes it created.</summary>
        private sealed class PinnedProbeScope : IProfileCatalog, IDisposable
        {
            private readonly INetworkManager _routeManager;
            private readonly Firewall2 _firewall;
            private readonly IDeviceContextState _serviceContext;
            private readonly IVpnServiceHost _vpnSvc;
            /// <summary>
            /// Probe state captured before a Disconnected pass; null for connected and failed
            /// scopes, which makes RefreshProfiles return false.
            /// </summary>
            private readonly VpnStatus? _standingBaseline;
            /// <summary>
            /// Addresses whose routes this scope owns; only these are handed back to the route
            /// manager on Dispose.
            /// </summary>
            private readonly List<IPAddress> _createdRoutes = new List<IPAddress>();
            private IReadOnlyList<ProbeEndpoint> _pinnedEndpoints = Array.Empty<ProbeEndpoint>();
            private bool _hasPinnedEndpoints;
            /// <summary>
            /// True when this scope holds a firewall allowance that Dispose must close; set only
            /// through SetFirewallRejected.
            /// </summary>
            private bool _openedFailClosed;
            private string _failureReason;
            /// <summary>
            /// 0 until Dispose runs, then 1; an int so Interlocked.Exchange can guard it.
            /// </summary>
            private int _disposed;

            public PinnedProbeScope(
                INetworkManager routeManager,
                Firewall2 firewall,
                IDeviceContextState serviceContext,
                IVpnServiceHost vpnSvc,
                VpnStatus? standingBaseline)
            {
                _routeManager = routeManager;
                _firewall = firewall;
                _serviceContext = serviceContext;
                _vpnSvc = vpnSvc;
                _standingBaseline = standingBaseline;
            }

            public bool GetIsLoaded() => _hasPinnedEndpoints;

            /// <summary>
            /// For a failed scope this is the reason given to CreateFailed; for an opened scope it
            /// stays null.
            /// </summary>
            public string GetCatalogName() => _failureReason;

            public IReadOnlyList<ProbeEndpoint> GetProfiles() => _pinnedEndpoints;

            /// <summary>
            /// With every dependency null, LoadProfiles and RefreshProfiles return false and
            /// Dispose has nothing to release.
            /// </summary>
            public static PinnedProbeScope CreateFailed(string reason) => new PinnedProbeScope(null, null, null, null, null) { _failureReason = reason };

            public void TrackPinnedAddress(IPAddress address)
            {
                _createdRoutes.Add(address);
            }

            public void Commit(IReadOnlyList<ProbeEndpoint> endpoints)
            {
                // A null list becomes empty, so GetProfiles never returns null.
                _pinnedEndpoints = endpoints ?? Array.Empty<ProbeEndpoint>();
                _hasPinnedEndpoints = true;
            }

            public bool LoadProfiles()
            {
                if (_firewall == null)
                    return false;
                // With an allowance held, the result is the negation of IsFirewallResident;
                // otherwise the rules are applied for the committed endpoints, which are empty
                // before Commit.
                if (_openedFailClosed)
                    return !_firewall.IsFirewallResident();
                return _firewall.TryApplyRules(_pinnedEndpoints);
            }

            /// <summary>
            /// Whether the VPN state left Disconnected during the pass. Always false for a scope opened
            /// without a baseline.
            /// </summary>
            public bool RefreshProfiles()
            {
                if (_standingBaseline == null)
                    return false;
                if (_vpnSvc == null || _serviceContext == null)
                {
                    Logger.Warn("China probe routing: scope holds a baseline but no state source; treating the pass as changed");
                    return true;
                }

                VPNConnectionState current = _vpnSvc.CurrentConnectionState;
                if (current != VPNConnectionState.Disconnected)
                {
                    Logger.Trace($"China probe routing: state left Disconnected during the pass (now {current})");
                    return true;
                }

                // A count that differs from the baseline means transitions occurred even though
                // the state is Disconnected again, e.g. baseline 7 and end 9 log 2 transitions and
                // return true.
                long endCount = _serviceContext.PeekPublicIpProbeState().Timestamp();
                long baselineCount = _standingBaseline.Value.Timestamp();
                if (endCount != baselineCount)
                {
                    Logger.Trace($"China probe routing: {endCount - baselineCount} VPN state transition(s) during " +
                        "the pass, back to Disconnected by the end of it");
                    return true;
                }

                return false;
            }

            public void SetFirewallRejected(bool value)
            {
                _openedFailClosed = value;
            }

            /// <summary>
            /// Releases the firewall allowance this scope holds and removes the routes it created. Runs once.
            /// </summary>
            public void Dispose()
            {
                // The first caller swaps 0 to 1 and proceeds; later or concurrent calls return at
                // once, so CloseScope and route removal run at most once.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                    return;
                try
                {
                    if (_openedFailClosed)
                    {
                        var firewall = _firewall;
                        // Returning inside the try still runs the finally block, so routes are
                        // removed even without a firewall.
                        if (firewall == null)
                            return;

                        firewall.CloseScope();
                    }
                } finally
                {
                    // Iterates a snapshot; a false from IsTrustedAddress is logged at Error and an
                    // exception at Warn, and in both cases the loop moves on before the list is
                    // cleared.
                    foreach (var address in _createdRoutes.ToArray())
                    {
                        try
                        {
                            if (_routeManager != null && !_routeManager.IsTrustedAddress(address))
                                Logger.Error($"China probe routing: failed to remove pinned route {address}");
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn(ex, $"China probe routing: failed to remove pinned route {address}");
                        }
                    }
                    _createdRoutes.Clear();
                }
            }
        }
    }
}

namespace ProbeTlsValidation
{
    internal static class ProbeCertificateValidator
    {
        /// <summary>
        /// The sslPolicyErrors value is consulted only for RemoteCertificateNotAvailable, so other
        /// reported policy errors do not decide the result; the remaining checks are host, roots,
        /// IP SAN, then the chain.
        /// </summary>
        internal static bool ValidateServerCertificate(
            System.Collections.Generic.IReadOnlyList<System.Security.Cryptography.X509Certificates.X509Certificate2> bundledRoots,
            string host,
            System.Security.Cryptography.X509Certificates.X509Certificate2 leafCertificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors,
            NLog.Logger logger)
        {
            if (leafCertificate == null || sslPolicyErrors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable))
            {
                logger?.Warn("China probe TLS rejected: the endpoint presented no certificate");
                return false;
            }
            if (string.IsNullOrEmpty(host))
            {
                logger?.Warn("China probe TLS rejected: the dialled host could not be determined");
                return false;
            }
            // Only an IP literal can be matched against iPAddress SAN entries, so any other host
            // string is rejected outright.
            if (!System.Net.IPAddress.TryParse(host, out var ipAddress))
            {
                logger?.Warn("China probe TLS rejected: non-IP target " + host + " is off the pinned pool");
                return false;
            }

            if (bundledRoots == null || bundledRoots.Count == 0)
            {
                logger?.Warn("China probe TLS rejected: no bundled trust anchor for the active environment");
                return false;
            }

            if (!HasIpSubjectAltName(leafCertificate, ipAddress, logger))
            {
                logger?.Warn($"China probe TLS rejected: certificate carries no iPAddress SAN for {ipAddress}");
                return false;
            }

            return BuildChainOnBundledRoots(bundledRoots, leafCertificate, chain, logger);
        }

        internal static bool HasIpSubjectAltName(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, System.Net.IPAddress expected, NLog.Logger logger)
        {
            if (cert == null || expected == null)
                return false;

            var extension = cert.Extensions["2.5.29.17"];
            if (extension == null)
                return false;

            try
            {
                // Reuses the typed extension when the collection already supplies one, otherwise
                // decodes the raw bytes; malformed bytes surface as the CryptographicException
                // caught below.
                var san = extension as System.Security.Cryptography.X509Certificates.X509SubjectAlternativeNameExtension
                    ?? new System.Security.Cryptography.X509Certificates.X509SubjectAlternativeNameExtension(extension.RawData, extension.Critical);
                foreach (var candidate in san.EnumerateIPAddresses())
                {
                    // IPAddress.Equals also compares address family, so an IPv4 host does not
                    // match an IPv4-mapped IPv6 entry.
                    if (candidate.Equals(expected))
                        return true;
                }
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                logger?.Warn(ex, "China probe endpoint certificate carries an undecodable subjectAltName");
                return false;
            }

            return false;
        }

        private static bool BuildChainOnBundledRoots(
            System.Collections.Generic.IReadOnlyList<System.Security.Cryptography.X509Certificates.X509Certificate2> bundledRoots,
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            NLog.Logger logger)
        {
            using (var validationChain = new System.Security.Cryptography.X509Certificates.X509Chain())
            {
                // CustomRootTrust with the roots added below makes the bundled list the only trust
                // anchors; with no revocation checks or downloads the result depends only on
                // certificates already in hand.
                validationChain.ChainPolicy.TrustMode = System.Security.Cryptography.X509Certificates.X509ChainTrustMode.CustomRootTrust;
                validationChain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
                validationChain.ChainPolicy.DisableCertificateDownloads = true;
                // 1.3.6.1.5.5.7.3.1 is the TLS server authentication purpose, so a leaf lacking
                // that usage fails the build.
                validationChain.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1"));

                foreach (var root in bundledRoots)
                {
                    validationChain.ChainPolicy.CustomTrustStore.Add(root);
                }

                // A null chain is accepted; the build then has only the leaf and the bundled roots
                // to work with.
                if (chain?.ChainElements != null)
                {
                    foreach (var element in chain.ChainElements)
                    {
                        // Server-provided intermediates are only extra material; trust still comes from the bundled roots.
                        validationChain.ChainPolicy.ExtraStore.Add(element.Certificate);
                    }
                }

                if (validationChain.Build(certificate))
                    return true;

                // Every status is logged, and an empty status list gets its own message so a
                // failed build is never silent.
                var status = validationChain.ChainStatus;
                for (var i = 0; i < status.Length; i++)
                {
                    logger?.Warn($"China probe TLS rejected: chain status {status[i].Status}");
                }

                if (status.Length == 0)
                    logger?.Warn("China probe TLS rejected: chain build failed without a reported status");

                return false;
            }
        }
    }
}
