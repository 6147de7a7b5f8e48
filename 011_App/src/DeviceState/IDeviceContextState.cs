using DorlaTor.Core;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Device;
using DorlaTor.Service;
using SettingsStorage;
using System;
using VpnStatusSnapshot;

namespace DeviceState
{
    /// <summary>
    /// The device's session state as the agent's services read and change it: identity, tenant,
    /// tokens, certificates, the signed-in user and the agent's public IP as analytics report it.
    /// </summary>
    public interface IDeviceContextState : IDeviceContext
    {
        string InstallationId { get; }

        string OriginalTenantId { get; }

        string UserSid { get; set; }

        string SessionUserSid { get; }

        string UserProfileDir { get; set; }

        string UserName { get; set; }

        string TimeZone { get; }

        bool CancelAutoSignIn { get; set; }

        /// <summary>
        /// The SWG engine's version, recorded at sign-in.
        /// </summary>
        string FireflyVersion { get; set; }

        bool IsSwgEnabled { get; set; }

        string PlanId { get; set; }

        UserState UserState { get; set; }

        SessionSecretPair SessionSecret { get; set; }

        SettingsStore CurrentUserSession { get; set; }

        SdpCertificates Certificates { get; }

        string AppName { get; }

        string AppVersion { get; }

        event DeviceSessionContext.SdpSessionRefreshedHandler OnTokensRefreshed;

        void Configure(string certAppDataPath, Session sdpSession);

        void CheckAndRefreshTokensIfExpired();

        CertificateUpdateResult CheckAndGenerateCertificates(string tenantId);

        CertificateUpdateResult CheckAndLoadCertificates(string tenantId);

        void GenerateAndLoadDeviceTenantCertificates(string tenantId, string tenantToken, ActivationData activationData);

        /// <summary>
        /// Every lock needs a matching unlock, failure paths included.
        /// </summary>
        void LockTokensForUpdate();

        void UnlockTokensForUpdate();

        void SetDefaultRotationInterval();

        /// <summary>
        /// The only way to change <see cref="SessionUserSid"/>.
        /// </summary>
        void SetSessionUserSid(string sid);

        void ClearTenantCerts();

        string BuildLocalUserEmail(string swgUserTenantId);

        ServiceContextState GetServiceContextState();

        VpnStatus BeginPublicIpProbe();

        VpnStatus PeekPublicIpProbeState();

        void CacheAgentPublicIpForBiEvents(string ip, VpnStatus snapshot);

        void ClearCachedPublicIp();
    }
}
