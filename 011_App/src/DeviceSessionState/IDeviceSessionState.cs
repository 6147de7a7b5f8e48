/*
 * Extends IDeviceContext with settable session, user, tenant and certificate state, plus
 * operations on tokens, certificates and public-IP probing. Several members are redeclared with
 * new, which hides the base members of the same name. Which member a caller reaches therefore
 * depends on whether it holds this interface or IDeviceContext.
 */
using DorlaTor.Core;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Service;
using System;

namespace DeviceState
{
    public partial interface IDeviceContextState : IDeviceContext
    {
        bool CancelAutoSignIn { get; set; }

        /// <summary>
        /// Nullable, so an unset interval can be told apart from zero seconds.
        /// </summary>
        int? ClientCertificateRenewCheckSeconds { get; set; }

        /// <summary>
        /// The new modifier hides the base CountryCode, and DeviceId and TenantId below work the
        /// same way. A caller typed as IDeviceContext gets the base member instead.
        /// </summary>
        new string CountryCode { get; }

        new string DeviceId { get; }

        string InstallationId { get; }

        bool IsSwgEnabled { get; set; }

        string PlanId { get; set; }

        bool SdpSessionLoadedFromCache { get; set; }

        SessionSecretPair SessionSecret { get; set; }

        new string TenantId { get; }

        string TimeZone { get; }

        SettingsStorage.SettingsStore CurrentUserSession { get; set; }

        string UserProfileDir { get; set; }

        /// <summary>
        /// UserSid has a setter, while SessionUserSid below has only a getter and is changed
        /// through SetSessionUserSid.
        /// </summary>
        string UserSid { get; set; }

        string SessionUserSid { get; }

        UserState UserState { get; set; }

        string OriginalTenantId { get; }

        string UserName { get; set; }

        new event EventHandler OnCertificatesRefreshed;

        event DorlaTor.Device.DeviceSessionContext.SdpSessionRefreshedHandler OnTokensRefreshed;

        VpnStatusSnapshot.VpnStatus BeginPublicIpProbe();

        VpnStatusSnapshot.VpnStatus PeekPublicIpProbeState();

        /// <summary>
        /// Takes the resolved IP together with the VpnStatus result that goes with it.
        /// </summary>
        void CacheAgentPublicIpForBiEvents(string resolvedIp, VpnStatusSnapshot.VpnStatus result);

        void ClearCachedPublicIp();

        CertificateUpdateResult CheckAndGenerateCertificates(string tenantId);

        CertificateUpdateResult CheckAndLoadCertificates(string tenantId);

        void CheckAndRefreshTokensIfExpired();

        void ClearTenantCerts();

        void Configure(string installationId, Session session);

        void GenerateAndLoadDeviceTenantCertificates(string tenantId, string tenantToken, ActivationData activationData);

        /// <summary>
        /// Locking and unlocking are separate methods rather than a scoped object, so pairing them,
        /// including on exception paths, is left to callers.
        /// </summary>
        void LockTokensForUpdate();

        bool LogoutDevice();

        void UnlockTokensForUpdate();

        void SetDefaultRotationInterval();

        void SetSessionUserSid(string sid);

        string BuildLocalUserEmail(string username);

        ServiceContextState GetServiceContextState();
    }
}
