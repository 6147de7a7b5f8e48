/*
 * Extends the device context with per-session state: tenant, device, installation and user
 * identities, plan and feature flags, session secrets and user state. It also declares operations
 * to configure the session, load or generate tenant certificates, refresh tokens and log out, and
 * two events that report certificate and token refreshes.
 */
using System;
using DorlaTor.Core;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Service;

namespace DeviceSessions;

public interface IDeviceSessionContext : IDeviceContext
{
    bool CancelAutoSignIn { get; set; }

    int? ClientCertificateRenewCheckSeconds { get; set; }
    string CountryCode { get; }
    string DeviceId { get; }

    /// <summary>
    /// Nullable, so it can hold a third state besides true and false.
    /// </summary>
    bool? DpcCheckSucceeded { get; set; }

    string InstallationId { get; }

    bool IsSwgEnabled { get; set; }
    string PlanId { get; set; }

    bool RequireSecurityChecks { get; set; }

    bool SdpSessionLoadedFromCache { get; set; }

    SessionSecretPair SessionSecret { get; set; }
    string TenantId { get; }

    string TimeZone { get; }
    UserSessionInfo CurrentUserSession { get; set; }

    string UserProfileDir { get; set; }
    string UserSid { get; set; }

    /// <summary>
    /// Read-only here, unlike UserSid; the interface exposes SetSessionUserSid as a separate
    /// method.
    /// </summary>
    string SessionUserSid { get; }

    UserState UserState { get; set; }

    string OriginalTenantId { get; }

    string UserName { get; set; }

    event EventHandler OnCertificatesRefreshed;
    event TokenRefreshHandler OnTokensRefreshed;
    void CacheAgentPublicIpForBiEvents(string publicIp);

    CertificateUpdateResult CheckAndGenerateCertificates(string tenantId);
    CertificateUpdateResult CheckAndLoadCertificates(string tenantId);

    void CheckAndRefreshTokensIfExpired();
    void ClearTenantCerts();
    void Configure(string tenantId, Session session);
    void GenerateAndLoadDeviceTenantCertificates(string tenantId, string deviceId, ActivationData activationData);
    void LockTokensForUpdate();
    bool LogoutDevice();
    void UnlockTokensForUpdate();

    void SetDefaultRotationInterval();
    void SetSessionUserSid(string sessionUserSid);
    string BuildLocalUserEmail(string userName);
    ServiceContextState GetServiceContextState();
}
