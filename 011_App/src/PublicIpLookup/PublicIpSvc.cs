/*
 * Gets the device's public IP: it refreshes tokens on the shared context, fetches geo-IP data with
 * the access token and tenant id, and hands the IP to context.h59rmlwOT4G; on any failure it logs
 * and returns the IP of GeoIpHelper.UNKNOWN_GEOIP.
 */
using System.Threading.Tasks;
using Castle.Core.Internal;
using NLog;
using DorlaTor.Core.WebApiInterface;
using DeviceSessionManagement;

namespace PublicIpLookup
{
    public class PublicIpSvc : DorlaTor.Core.Ipc.Service.IPublicIpSvc
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private DeviceCertificateContext context;

        public PublicIpSvc(DeviceCertificateContext context)
        {
            this.context = context;
        }

        public async Task<string> GetPublicIp()
        {
            GeoIpInfo geoIpInfo = GeoIpHelper.UNKNOWN_GEOIP;
            string accessToken = null;
            try
            {
                context.CheckAndRefreshTokensIfExpired();
                accessToken = context.SdpSession.AccessToken;
            }
            catch (System.Exception ex)
            {
                logger.Error(ex, "UpdatePublicIp: Failed to retrieve access token");
            }

            // Covers both an empty token and the null left when the first block threw.
            if (accessToken.IsNullOrEmpty())
            {
                logger.Warn("GetPublicIp: no access token found");
                return geoIpInfo.Ip;
            }

            try
            {
                geoIpInfo = GeoIpHelper.FetchGeoIpInfo(accessToken, context.TenantId);
                context.h59rmlwOT4G(geoIpInfo.Ip);
            }
            catch (System.Exception ex)
            {
                logger.Error(ex, "GetPublicIp: Failed to retrieve PublicIp ");
            }
            // If FetchGeoIpInfo throws, the unknown IP is returned; if only the context call
            // throws, the fetched IP still is.
            return geoIpInfo.Ip;
        }
    }
}
