using DorlaTor.Core.WebApiForSmb;
using Newtonsoft.Json;
using NLog;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// Where the device is seen from on the internet: its public address and country.
    /// </summary>
    public class GeoIpInfo
    {
        [JsonProperty("ip")]
        public string Ip { get; set; }

        [JsonProperty("countryCode")]
        public string CountryCode { get; set; }
    }

    public enum GeoIpResultType
    {
        Success,
        Error,
        UnknownError,
    }

    public class GeoIpResult
    {
        public GeoIpInfo GeoIpInfo { get; set; }

        public GeoIpResultType ResultType { get; set; }
    }

    public static class GeoIpHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stands for a public address that is not known.
        /// </summary>
        public static readonly GeoIpInfo UNKNOWN_GEOIP = new GeoIpInfo { Ip = "0.0.0.0", CountryCode = string.Empty };

        /// <summary>
        /// Asks the backend which address the device comes from. A failed call gives the unknown
        /// address with Error (the backend answered with an error) or UnknownError.
        /// </summary>
        public static GeoIpResult FetchGeoIpInfo(CancellationToken cancellationToken)
        {
            try
            {
                var info = WebApi.NewSmbWebApiClient().GetGeoIpInfo(cancellationToken);
                return new GeoIpResult { GeoIpInfo = info ?? UNKNOWN_GEOIP, ResultType = info == null ? GeoIpResultType.UnknownError : GeoIpResultType.Success };
            }
            catch (HttpClientException e) when (!e.NetworkIssue)
            {
                Logger.Warn("GeoIP lookup failed: " + e.Message);
                return new GeoIpResult { GeoIpInfo = UNKNOWN_GEOIP, ResultType = GeoIpResultType.Error };
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Logger.Warn("GeoIP lookup failed: " + e.Message);
                return new GeoIpResult { GeoIpInfo = UNKNOWN_GEOIP, ResultType = GeoIpResultType.UnknownError };
            }
        }

        /// <summary>
        /// A public address fit to report: a routable IPv4 address other than the unknown one.
        /// </summary>
        public static bool IsUsablePublicIp(string ip)
        {
            return ip != UNKNOWN_GEOIP.Ip && IsRoutablePublicIpv4(ip);
        }

        /// <summary>
        /// An IPv4 address that can be reached on the internet: not private (10/8, 172.16/12,
        /// 192.168/16), loopback, link-local, shared (100.64/10), "this network" (0/8), multicast
        /// or reserved.
        /// </summary>
        public static bool IsRoutablePublicIpv4(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip) || !IPAddress.TryParse(ip, out var address) || address.AddressFamily != AddressFamily.InterNetwork)
                return false;

            byte[] b = address.GetAddressBytes();
            return !(b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224 ||
                     (b[0] == 100 && b[1] >= 64 && b[1] <= 127) ||
                     (b[0] == 169 && b[1] == 254) ||
                     (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                     (b[0] == 192 && b[1] == 168));
        }
    }
}
