/*
 * Looks up the public IP and geo information through GeoIpHelper and, on success with a known
 * address, stores the IP in the device state. Each lookup cancels and replaces the token source of
 * any earlier one, and CancelGetPublicIp cancels and clears the current source; both swaps happen
 * under one lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.WebApiInterface;

namespace PublicIp
{
    public class PublicIpService : IPublicIpSvc
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private SwgDeviceState _deviceState;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Static, so every instance shares this lock even though each instance has its own token
        /// source.
        /// </summary>
        private static readonly object _syncRoot = new();

        public PublicIpService(SwgDeviceState deviceState)
        {
            _deviceState = deviceState;
        }

        public Task<GeoIpResult> GetPublicIp()
        {
            lock (_syncRoot)
            {
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource = new CancellationTokenSource();
            }

            // Starts as an error result with the unknown geo info, which is what the caller gets
            // if the fetch throws.
            GeoIpResult result = new()
            {
                GeoIpInfo = GeoIpHelper.UNKNOWN_GEOIP,
                ResultType = GeoIpResultType.Error,
            };

            try
            {
                result = GeoIpHelper.FetchGeoIpInfo(_cancellationTokenSource.Token);

                // The unknown placeholder IP is not cached even when the result type is Success.
                if (result.ResultType == GeoIpResultType.Success && result.GeoIpInfo.Ip != GeoIpHelper.UNKNOWN_GEOIP.Ip)
                {
                    _deviceState.CacheAgentPublicIpForBiEvents(result.GeoIpInfo.Ip);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "GetPublicIp: Failed to retrieve PublicIp ");
            }
            // The fetch has already run synchronously on the calling thread, so the returned task
            // is already complete.
            return Task.FromResult(result);
        }

        public void CancelGetPublicIp()
        {
            lock (_syncRoot)
            {
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource = null;
            }
        }
    }
}
