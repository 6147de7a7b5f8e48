using System;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.WebApiInterface;

namespace PublicIpServices
{
    public class PublicIpProvider : IPublicIpSvc
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private SessionServices.SessionManager sessionManager;

        public PublicIpProvider(SessionServices.SessionManager sessionManager)
        {
            this.sessionManager = sessionManager;
        }

        /// <summary>
        /// The work runs synchronously and the result is wrapped in a completed task.
        /// </summary>
        public Task<string> GetPublicIp()
        {
            // Falls back to the unknown geo-IP value, so every path returns a string instead of
            // throwing.
            GeoIpInfo geoIpInfo = DorlaTor.Core.WebApiInterface.GeoIpHelper.UNKNOWN_GEOIP;
            string token = null;

            // Token refresh failures are only logged; the empty-token check below then decides the
            // outcome.
            try
            {
                sessionManager.CheckAndRefreshTokensIfExpired();
                token = sessionManager.SdpSession.AccessToken;
            }
            catch (Exception e)
            {
                Log.Error(e, "UpdatePublicIp: Failed to retrieve access token");
            }

            // Also covers the case where the refresh above threw and token stayed null.
            if (token.IsNullOrEmpty())
            {
                Log.Warn("GetPublicIp: no access token found");
                return Task.FromResult(geoIpInfo.Ip);
            }

            try
            {
                // The public IP is cached for BI events only after a successful fetch; a failure
                // leaves the unknown value.
                geoIpInfo = GeoIpHelper.FetchGeoIpInfo(token, sessionManager.TenantId);
                sessionManager.CacheAgentPublicIpForBiEvents(geoIpInfo.Ip);
            }
            catch(System.Exception e)
            {
                Log.Error(e, "GetPublicIp: Failed to retrieve PublicIp ");
            }

            return Task.FromResult(geoIpInfo.Ip);
        }
    }
}
