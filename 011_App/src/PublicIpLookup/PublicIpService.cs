using DeviceState;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Flavors.Service.China;
using DorlaTor.Agent.Analytics;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PublicIpLookup
{
    /// <summary>
    /// Service-side handler for public IP requests.
    /// Contains business logic for fetching public IP via GeoIP.
    /// Implements IPublicIpSvc interface for DI-based invocation.
    ///
    /// In the China environment, bypasses HTTP GeoIP and returns the IP cached by the
    /// China geo detector.
    /// </summary>
    public class PublicIpService : IPublicIpSvc
    {
        private static readonly Logger LOGGER = LogManager.GetCurrentClassLogger();

        private IDeviceContextState _deviceContextState;
        private readonly YarkonEventReporter _yarkonReporter;
        private readonly Lazy<ChinaGeoDetector> _chinaGeoDetector;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Static, so all instances share one lock while each keeps its own _cts.
        /// </summary>
        private static readonly object _ctsLock = new object();

        /// <summary>
        /// Replaceable so the lookup can be swapped without network access.
        /// </summary>
        internal Func<CancellationToken, GeoIpResult> GeoIpFetcher { get; set; } = GeoIpHelper.FetchGeoIpInfo;

        public PublicIpService(IDeviceContextState deviceContextState, YarkonEventReporter yarkonReporter, Lazy<ChinaGeoDetector> chinaGeoDetector)
        {
            _deviceContextState = deviceContextState;
            _yarkonReporter = yarkonReporter ?? throw new ArgumentNullException(nameof(yarkonReporter));
            _chinaGeoDetector = chinaGeoDetector ?? throw new ArgumentNullException(nameof(chinaGeoDetector));
        }

        /// <summary>
        /// Gets the public IP address via GeoIP lookup.
        /// </summary>
        /// <returns>GeoIpResult containing IP info and result type.</returns>
        public Task<GeoIpResult> GetPublicIp()
        {
            // Atomically take the existing CTS (if any) and install a fresh one for this call.
            // The previous call may have already disposed its CTS — we still attempt the
            // cancel to give any in-flight HTTP cooperative cancellation, but ObjectDisposedException
            // is the expected race outcome (the request was going to be dropped anyway), so swallow it.
            var cts = new CancellationTokenSource();
            CancellationToken token;
            CancellationTokenSource prev;
            lock (_ctsLock)
            {
                prev = _cts;
                // Installed before the fetch so CancelGetPublicIp targets only the newest call.
                _cts = cts;
                token = cts.Token;
            }
            // Cancelled outside the lock; a newer call always cancels the older in-flight one.
            TryCancelCts(prev);

            // Stays the unknown result if anything below throws, so the caller always gets a
            // value.
            var result = new GeoIpResult
            {
                GeoIpInfo = GeoIpHelper.UNKNOWN_GEOIP,
                ResultType = GeoIpResultType.UnknownError
            };

            try
            {
                var scope = _deviceContextState.BeginPublicIpProbe();

                // While connected, track the IP retrieval as a pending operation
                bool sendEndPublicIpEvent = scope.IsConnected();
                // Decided once before fetching, so the Begin and End pending operation calls
                // always pair even if the connection changes.
                if (sendEndPublicIpEvent)
                {
                    _yarkonReporter.BeginPendingOperation();
                }
                try
                {
                    result = FetchPublicIp(token);

                    // Cache the resolved public IP for BI events only on success.
                    if (result.ResultType == GeoIpResultType.Success
                        && result.GeoIpInfo.Ip != GeoIpHelper.UNKNOWN_GEOIP.Ip)
                    {
                        _deviceContextState.CacheAgentPublicIpForBiEvents(result.GeoIpInfo.Ip, scope);
                    }
                }
                finally
                {
                    if (sendEndPublicIpEvent)
                    {
                        _yarkonReporter.EndPendingOperation();
                    }
                }
            }
            catch (Exception ex)
            {
                LOGGER.Error(ex, "GetPublicIp: Failed to retrieve PublicIp ");
            }
            finally
            {
                // Only null out _cts if this call still owns it (a newer call may have
                // swapped in its own CTS).
                lock (_ctsLock)
                {
                    // A newer call may already own _cts; clearing it would stop CancelGetPublicIp
                    // from reaching that call.
                    if (ReferenceEquals(_cts, cts))
                    {
                        _cts = null;
                    }
                }
                // Disposed even after a newer call took over, which is why cancelling it elsewhere
                // can throw ObjectDisposedException.
                cts.Dispose();
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Fetches the public IP via GeoIP API. In the China environment, returns the cached
        /// IP from ChinaGeoDetector without HTTP calls. Otherwise uses the GeoIP fetcher.
        /// </summary>
        private GeoIpResult FetchPublicIp(CancellationToken token)
        {
            if (DorlaTor.Core.ConfigurationManager.IsChinaEnvironment(DorlaTor.Core.ConfigurationManager.SnapshotEnvironment()))
            {
                string cachedIp = _chinaGeoDetector.Value.GetCachedAddress();
                // An empty cache is reported as an unknown error rather than as a success with no
                // IP.
                if (string.IsNullOrEmpty(cachedIp))
                    return new GeoIpResult { GeoIpInfo = GeoIpHelper.UNKNOWN_GEOIP, ResultType = GeoIpResultType.UnknownError };
                return new GeoIpResult { GeoIpInfo = new GeoIpInfo { Ip = cachedIp }, ResultType = GeoIpResultType.Success };
            }
            // The token lets a newer call or CancelGetPublicIp abort this lookup.
            return GeoIpFetcher(token);
        }

        /// <summary>
        /// Cancels the in-flight GetPublicIp() call, if any. A race with concurrent disposal
        /// is handled by <see cref="TryCancelCts"/>'s catch.
        /// </summary>
        public void CancelGetPublicIp()
        {
            CancellationTokenSource cts;
            lock (_ctsLock)
            {
                // Read under the lock but cancelled outside it, so the source may be disposed by
                // then.
                cts = _cts;
            }
            TryCancelCts(cts);
        }

        private static void TryCancelCts(CancellationTokenSource cts)
        {
            if (cts == null)
            {
                return;
            }
            try
            {
                // Cancel can run registered callbacks on this thread.
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                LOGGER.Trace("Public IP CTS already disposed");
            }
        }
    }
}
