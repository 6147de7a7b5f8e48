/*
 * Builds a snapshot of the client's connection state for IPC callers and passes live measurement
 * requests to the proactive monitor. GetConnectionDetails waits up to ten seconds for a
 * single-slot gate, then runs GetConnectionDetailsCore on the thread pool. The core fills each
 * ConnectionDetails field through SafeRead, so a failing source leaves only its own field at the
 * default. The active tunnel is looked up once and shared by the MTU and protocol reads.
 * Certificate classification is static and takes the time as a parameter, so it can be evaluated
 * apart from the machine store.
 */
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Service;
using DorlaTor.Service.DPCService.consts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using AutoLogout;
using DeviceState;
using DpcResults;
using NativeRouting;
using Networking.InterfaceMetrics;
using TrustedNetworks;
using ProactiveMonitoring;
using SdpBundles;
using VpnControl;

namespace ConnectionStatistics
{
    public class StatisticsService : IStatisticsSvc
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Bounds only the wait for the gate, not how long a snapshot may run once it has started.
        /// </summary>
        private static readonly TimeSpan GetConnectionDetailsTimeout = TimeSpan.FromSeconds(10);
        private readonly AutoLogoutService _autoLogoutService;
        private readonly ISdpBundleControl _sdpBundleControl;
        private readonly TrustedNetworkMonitor _trustedNetworkMonitor;
        private readonly IDeviceContextState _deviceContextState;
        private readonly IEnumerable<IVpnConnection> _vpnConnections;
        private readonly IInterfaceRows _interfaceRows;
        private readonly IWifiScannerSvc _wifiScannerSvc;
        private readonly ProactiveMonitorManager _proactiveMonitorManager;
        /// <summary>
        /// Initial and maximum count of 1 let at most one snapshot run at a time. The finally in
        /// GetConnectionDetails releases it even when the core throws.
        /// </summary>
        private readonly SemaphoreSlim _serviceSnapshotGate = new SemaphoreSlim(1, 1);

        public StatisticsService(AutoLogoutService autoLogoutService,
            ISdpBundleControl sdpBundleControl,
            TrustedNetworkMonitor trustedNetworkMonitor,
            IDeviceContextState deviceContextState,
            IEnumerable<IVpnConnection> vpnConnections,
            IInterfaceRows interfaceRows,
            IWifiScannerSvc wifiScannerSvc,
            ProactiveMonitorManager proactiveMonitorManager)
        {
            _autoLogoutService = autoLogoutService;
            _sdpBundleControl = sdpBundleControl;
            _trustedNetworkMonitor = trustedNetworkMonitor;
            _deviceContextState = deviceContextState;
            _vpnConnections = vpnConnections;
            _interfaceRows = interfaceRows;
            _wifiScannerSvc = wifiScannerSvc;
            _proactiveMonitorManager = proactiveMonitorManager;
        }

        public async Task<ConnectionDetails> GetConnectionDetails()
        {
            // Serialize the snapshot reads. Bounded wait so a stuck reader can not wedge the RPC.
            if (!await _serviceSnapshotGate.WaitAsync(GetConnectionDetailsTimeout))
            {
                // The gate was not acquired on this path, so the return sits outside the try and
                // nothing is released. The caller gets an empty ConnectionDetails instead of an
                // exception.
                _logger.Warn("GetConnectionDetails timed out waiting for the snapshot gate");
                return new ConnectionDetails();
            }
            try
            {
                // Moves the synchronous store and native interface reads off the caller's context.
                // The gate stays held until this task completes.
                return await Task.Run(GetConnectionDetailsCore);
            }
            finally
            {
                _serviceSnapshotGate.Release();
            }
        }

        /// <summary>
        /// Any exception from MeasureAsync becomes a DTO with Status Failed rather than
        /// propagating. CancellationToken.None means a measurement cannot be cancelled from here.
        /// </summary>
        public async Task<LiveMeasurementDto> GetLiveMeasurement(LiveDataKinds kinds)
        {
            try
            {
                var measurement = await _proactiveMonitorManager.MeasureAsync(kinds, CancellationToken.None);
                _logger.Trace($"GetLiveMeasurement({kinds}) completed: {measurement.Status}");
                return measurement;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "GetLiveMeasurement failed");
                return new LiveMeasurementDto { Status = LiveMeasurementStatus.Failed };
            }
        }

        private ConnectionDetails GetConnectionDetailsCore()
        {
            var details = new ConnectionDetails();

            // Each lambda assigns into details directly, so a read that throws leaves that field
            // at its default while earlier and later fields are still filled.
            SafeRead("SessionExpiryUtc", () =>
            {
                // DateTime.UnixEpoch means no session expiry is known; report it as null.
                var expiry = _autoLogoutService.ScheduledLogout;
                // UnixEpoch maps to null. Any other value goes through ToUniversalTime, which
                // treats Local and Unspecified kinds as local time and shifts them by the machine
                // offset.
                details.SessionExpiryUtc = expiry == DateTime.UnixEpoch ? null : expiry.ToUniversalTime();
            });
            SafeRead("TrustedNetworkName", () =>
                details.TrustedNetworkName = _trustedNetworkMonitor.GetTrustedNetworkName());
            SafeRead("ConnectedSsid", () =>
                details.ConnectedSsid = _wifiScannerSvc.GetConnectedSsid());

            (IVpnConnection connection, int? mtu) activeTunnel = default;
            // activeTunnel starts as (null, null). If FindActiveTunnel throws, it stays that way
            // and the next two reads yield a null TunnelMtu and ActiveProtocol, so this read must
            // come before them.
            SafeRead("active tunnel", () => activeTunnel = FindActiveTunnel());

            SafeRead("TunnelMtu", () => details.TunnelMtu = activeTunnel.mtu);
            // The null-conditional call gives a null protocol when no tunnel was found.
            SafeRead("ActiveProtocol", () => details.ActiveProtocol = activeTunnel.connection?.GetProtocolType());
            SafeRead("Posture", () => details.Posture = ToDpcStatusInfo(_sdpBundleControl.GetBundleInfo()));
            SafeRead("SwgCertificateStatus", () => details.SwgCertificateStatus = ReadSwgCertificateStatus());
            SafeRead("InternetAccess", () =>
            {
                // IsError is always false here. If IsSwgEnabled or the settings read throws,
                // InternetAccess is left unset instead.
                details.InternetAccess = new InternetAccessInfo
                {
                    Enabled = _deviceContextState.IsSwgEnabled,
                    IsError = false,
                    PolicyReceivedAtUtc = ServiceSettings.Instance.SwgPolicyReceivedAtUtc
                };
            });
            SafeRead("VersionInstalledAt", () => details.VersionInstalledAt = ServiceSettings.Instance.VersionInstalledAt);

            _logger.Trace("GetConnectionDetails completed");
            return details;
        }

        /// <summary>
        /// The first connection whose network adapter is up, with that adapter's MTU.
        /// </summary>
        private (IVpnConnection connection, int? mtu) FindActiveTunnel()
        {
            // The order of the injected connections decides the result when several adapters are
            // up, because the first one found Up is returned.
            foreach (var connection in _vpnConnections)
            {
                INetworkAdapter adapter;
                try
                {
                    adapter = connection.GetVpnAdapter();
                }
                catch (Exception ex)
                {
                    // A connection whose adapter cannot be read is skipped, not treated as fatal.
                    // GetProtocolType runs inside the handler, so an exception from it leaves this
                    // method and ends up in SafeRead.
                    _logger.Warn(ex, $"GetConnectionDetails: failed to read the {connection.GetProtocolType()} network interface");
                    continue;
                }
                // A null adapter or any status other than Up sends the loop on to the next
                // connection. If none qualify, the method returns (null, null).
                if (adapter != null && adapter.OperationalStatus == OperationalStatus.Up)
                {
                    return (connection, GetAdapterMtu(adapter));
                }
            }
            return (null, null);
        }

        /// <summary>
        /// MTU of the adapter's IPv4 interface, or null when it cannot be determined.
        /// </summary>
        private int? GetAdapterMtu(INetworkAdapter adapter)
        {
            // A negative Ipv4Index is read as the adapter having no IPv4 interface, so no native
            // query is made.
            if (adapter == null || adapter.Ipv4Index < 0) return null;

            // Family and InterfaceIndex are the lookup key. GetInterfaceRow fills the remaining
            // fields, including NlMtu, through the ref parameter.
            var row = new IpHelperNative.MIB_IPINTERFACE_ROW
            {
                Family = (uint)AddressFamily.InterNetwork,
                InterfaceIndex = (uint)adapter.Ipv4Index,
            };
            var ret = _interfaceRows.GetInterfaceRow(ref row);
            // Any nonzero return is logged as an error code and yields a null MTU.
            if (ret != 0)
            {
                _logger.Warn($"GetConnectionDetails: GetIpInterfaceEntry failed with error {ret}");
                return null;
            }
            // NlMtu is unsigned and is cast to int for the DTO.
            return (int)row.NlMtu;
        }

        /// <summary>
        /// Classifies the device's SWG root certificate in the machine Root store.
        /// </summary>
        private SwgCertificateStatus ReadSwgCertificateStatus()
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                // The machine-wide Root store is opened read-only, so this method only inspects
                // the store and never changes it.
                store.Open(OpenFlags.ReadOnly);
                var certificates = store.Certificates;
                List<X509Certificate2> ourCerts = null;
                try
                {
                    // validOnly is false, so certificates outside their validity window are still
                    // returned. That is what lets GetSwgCertificateStatus report Expired instead
                    // of Absent.
                    ourCerts = certificates
                        .Find(X509FindType.FindBySubjectName, SwgRootCertificate.ActiveSubject, false)
                        .Cast<X509Certificate2>()
                        .ToList();
                    // The status is computed before the finally block disposes the certificates,
                    // so it must not depend on them after return.
                    return GetSwgCertificateStatus(ourCerts, DateTime.UtcNow);
                }
                finally
                {
                    // ourCerts stays null if Find or the conversion throws. The full store
                    // collection is still disposed in that case.
                    if (ourCerts != null)
                    {
                        foreach (var cert in ourCerts)
                            cert.Dispose();
                    }
                    foreach (var cert in certificates)
                        cert.Dispose();
                }
            }
        }

        /// <summary>
        /// Classifies the SWG root certificate set: an empty set means nothing is
        /// deployed; a set with no entry valid now is reported as expired.
        /// </summary>
        public static SwgCertificateStatus GetSwgCertificateStatus(IReadOnlyList<X509Certificate2> r, DateTime m)
        {
            // A null list is treated the same as an empty one.
            if (r == null || r.Count == 0) return SwgCertificateStatus.Absent;
            // Both bounds are inclusive, and one currently valid certificate is enough. For
            // example, with NotAfter at 12:00 UTC, m at 12:00 gives Present, while m at 12:01
            // gives Expired unless another entry still covers it.
            return r.Any(cert => cert.NotBefore.ToUniversalTime() <= m && m <= cert.NotAfter.ToUniversalTime())
                ? SwgCertificateStatus.Present
                : SwgCertificateStatus.Expired;
        }

        /// <summary>
        /// Swallows every exception and logs the field name, so one source's failure never aborts
        /// the snapshot.
        /// </summary>
        private static void SafeRead(string field, Action read)
        {
            try
            {
                read();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, $"GetConnectionDetails: failed to populate {field}");
            }
        }

        /// <summary>
        /// Maps the device posture check result onto the status shown by the client.
        /// </summary>
        private static DpcStatusInfo ToDpcStatusInfo(DpcResultSnapshot db)
        {
            // Any compliance value not listed maps to Unknown.
            var status = db.ComplianceStatus switch
            {
                DPCComplianceStatus.Compliant => SecurityCheckStatus.Compliant,
                DPCComplianceStatus.NonCompliant => SecurityCheckStatus.PostureNonCompliant,
                DPCComplianceStatus.Pending => SecurityCheckStatus.Pending,
                DPCComplianceStatus.Disabled => SecurityCheckStatus.Disabled,
                _ => SecurityCheckStatus.Unknown
            };
            // Only a Compliant or NonCompliant result keeps LastCheckUtc. Pending, Disabled and
            // Unknown report null, since no completed check is implied.
            var compliant = status == SecurityCheckStatus.Compliant;
            var nonCompliant = status == SecurityCheckStatus.PostureNonCompliant;
            return new DpcStatusInfo
            {
                State = status,
                LastCheckUtc = compliant || nonCompliant ? db.LastCheckUtc : null,
                // Only a determinate failed check carries its reason.
                PostureFailureReason = status == SecurityCheckStatus.PostureNonCompliant
                    ? db.Message
                    : null,
            };
        }
    }
}
