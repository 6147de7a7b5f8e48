/*
 * Holds the service-side device context: the current SDP session, the persisted
 * ServiceContextState and the device client certificates for one tenant. Configure has to run
 * first: it opens the file storage, loads the saved state, resolves the tenant's app data
 * directory into Certificates, and then takes the session either from the caller or from the
 * protected copy kept in state. Assigning a session and loading certificates both write the state
 * back through the same storage, so most members share that state object. A one-shot timer runs
 * the certificate expiration check, and the check re-arms the timer itself. Certificate work is
 * serialized by certificatesLock, and token refreshes by a semaphore with a single slot.
 */
using System;
using System.Globalization;
using System.IO;
using DorlaTor.Core.Sdp;
using Newtonsoft.Json;
using DorlaTor.Core;
using DorlaTor.Core.Logging;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Misc;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;
using System.Threading;
using DorlaTor.Core.Storage;
using DorlaTor.Core.Extensions;
using Timeout = System.Threading.Timeout;
using ARSoft.Tools.Net.Dns;
using NLog;
using DorlaTor.Core.Diagnostics;
using TimeZoneConverter;

namespace DeviceContextHost
{
    public class ServiceDeviceContext : DorlaTor.Core.DeviceContext, ISessionEventListener, IServiceContextEvents, DorlaTor.Core.IDeviceContext
    {
        /// <summary>
        /// Handlers receive both the session being replaced and its refreshed successor.
        /// </summary>
        public delegate void SdpSessionRefreshedHandler(object sender, DorlaTor.Core.Sdp.Session oldSdpSession, DorlaTor.Core.Sdp.Session newSdpSession);

        public event SdpSessionRefreshedHandler OnTokensRefreshed;
        public event EventHandler OnCertificatesRefreshed;
        public bool RequireSecurityChecks { get; set; }
        public bool IsSwgEnabled { get; set; }
        public bool? DpcCheckSucceeded { get; set; }
        public DorlaTor.Core.Sdp.Models.SessionSecretPair SessionSecret { get; set; }
        public bool CancelAutoSignIn { get; set; }
        /// <summary>
        /// The setter stores the session and, once a state object exists, saves a protected string
        /// form of it. Configure's cache path writes currentSdpSession directly, so a session read
        /// back from state is not saved again.
        /// </summary>
        public override DorlaTor.Core.Sdp.Session SdpSession
        {
            get {
                return currentSdpSession;
            }
            set
            {
                currentSdpSession = value;
                if (serviceContextState != null)
                {
                    serviceContextState.ProtectedSdpSession = StringProtection.Protect(value.ToString());
                    serviceContextStorage.Save(serviceContextState);
                }
            }
        }
        /// <summary>
        /// Starts as true; Configure sets it to false only when the caller supplies a session.
        /// </summary>
        public bool SdpSessionLoadedFromCache { get; set; } = true;
        public DorlaTor.Core.Sdp.Models.UserState UserState { get; set; }
        public string PlanId { get; set; }
        public string SessionUserSid { get => serviceContextState?.SessionUserSid; }
        /// <summary>
        /// The value is computed lazily on the first read from hardwareIdentifiers.CN6MIHMcPdp and
        /// then cached. The constructor reads it, so in practice the computation and its log line
        /// happen during construction unless the setter is used first.
        /// </summary>
        public string InstallationId
        {
            get
            {
                if (installationId == null)
                {
                    installationId = hardwareIdentifiers.CN6MIHMcPdp();
                    logger.Info($"Installation Id '{installationId}' generated based on CpuId='{hardwareIdentifiers.TUZMIpsmZjc()}' BaseboardSerialNumber='{hardwareIdentifiers.B8CMIz888NM()}' BiosSerialNumber='{hardwareIdentifiers.RFgM4a4ulLF()}'");
                }
                return installationId;
            }
            set { installationId = value; }
        }
        /// <summary>
        /// Unlike SessionUserSid, DeviceId and TenantId dereference serviceContextState directly,
        /// so they need Configure or SetServiceState to have run.
        /// </summary>
        public string DeviceId { get => serviceContextState.DeviceId; }
        public string TenantId { get => serviceContextState.TenantId; }
        public string OriginalTenantId { get => serviceContextState?.OriginalTenantId; }
        public string UserSid { get; set; }
        public string UserProfileDir { get; set; }
        /// <summary>
        /// Uses the two-letter code of the current region and falls back to "IV" when that code is
        /// empty.
        /// </summary>
        public string CountryCode
        {
            get
            {
                var countryCode = RegionInfo.CurrentRegion.TwoLetterISORegionName;
                return String.IsNullOrEmpty(countryCode) ? "IV" : countryCode;
            }
        }
        public string TimeZone
        {
            get
            {
                // Converts the local Windows time zone id to an IANA name, passing "001" as the
                // territory argument.
                return TZConvert.WindowsToIana(TimeZoneInfo.Local.Id, "001");
            }
        }
        public SessionEventArgs CurrentUserSession { get; set; }
        public string UserName { get; set; }
        private int? clientCertificateRenewCheckSeconds = null;
        /// <summary>
        /// Null means the default of 900 seconds is used. Any real change reschedules the timer;
        /// for example, null to 900 counts as a change even though the effective interval stays the
        /// same, so SetDefaultRotationInterval arms the timer on a fresh context.
        /// </summary>
        public int? ClientCertificateRenewCheckSeconds
        {
            get => clientCertificateRenewCheckSeconds;
            set
            {
                lock (certificatesLock)
                {
                    // With lifted comparisons a null operand makes this condition false. The early
                    // return therefore happens only when both values are negative (for example -1
                    // to -5), because both already lead to a disarmed timer.
                    if (value < 0 && clientCertificateRenewCheckSeconds < 0)
                        return;
                    if (value != clientCertificateRenewCheckSeconds)
                    {
                        var prevClientCertificateRenewCheckSeconds = clientCertificateRenewCheckSeconds;
                        clientCertificateRenewCheckSeconds = value;
                        RestartClientCertRenewOnNextTimerCheck();
                        logger.Debug($"CertificatesExpirationCheck: interval changed {prevClientCertificateRenewCheckSeconds ?? 900} -> {clientCertificateRenewCheckSeconds ?? 900}. Rescheduling the check.");
                    }
                }
            }
        }

        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private readonly HardwareIdentifiers hardwareIdentifiers;
        private ClientAgent clientAgent;
        private readonly SessionTokenHandler sessionTokenHandler;
        private readonly UserConfigManager userConfigManager;
        private ServiceContextState serviceContextState;
        private IStorage<ServiceContextState> serviceContextStorage;
        /// <summary>
        /// One-shot timer: its period is always infinite, so every callback must re-arm it.
        /// </summary>
        private readonly Timer certificatesExpirationTimer;
        private readonly object certificatesLock = new object();
        private DorlaTor.Core.Sdp.Session currentSdpSession;
        /// <summary>
        /// A single-slot SemaphoreSlim is not reentrant. Code that already holds
        /// LockTokensForUpdate must not call CheckAndRefreshTokensIfExpired, directly or through
        /// certificate generation, or it would block on itself.
        /// </summary>
        private readonly SemaphoreSlim tokensUpdateSemaphore = new SemaphoreSlim(1, 1);
        private string installationId;

        public ServiceDeviceContext(
            ClientAgent clientAgent,
            SessionTokenHandler sessionTokenHandler,
            UserConfigManager userConfigManager,
            HardwareIdentifiers hardwareIdentifiers)
        {
            this.hardwareIdentifiers = hardwareIdentifiers;
            this.userConfigManager = userConfigManager;
            this.clientAgent = clientAgent;
            this.sessionTokenHandler = sessionTokenHandler;
            // The timer is created disarmed; it first runs after the interval is set or a
            // certificate check reschedules it.
            certificatesExpirationTimer = new Timer(OnCertificatesExpirationCheck, null, Timeout.Infinite, Timeout.Infinite);

            // Reading InstallationId here triggers its computation before the value is passed to
            // clientAgent.RttM6t2KlAv.
            this.clientAgent.RttM6t2KlAv(InstallationId);
            string appVersion = Utils.GetCurrentAppVersion.ToString();
            AppName = DorlaTorProcess.ProductName;
            AppVersion = $"win_{appVersion}";
        }

        private static string MigrateTenantDirectory(string appDataDir, string tenantId) => TenantDirectoryHelper.MigrateToHashedDirectory(appDataDir, tenantId);
        internal static string HashTenantIdInternal(string tenantId) => TenantDirectoryHelper.GetHashedTenantId(tenantId);
        internal static string MigrateTenantDirectoryInternal(string appDataDir, string tenantId) => TenantDirectoryHelper.MigrateToHashedDirectory(appDataDir, tenantId);

        public void SetDefaultRotationInterval()
        {
            ClientCertificateRenewCheckSeconds = 900;
        }

        public void CacheAgentPublicIpForBiEvents(string publicIp)
        {
            clientAgent.yC0MoHqe77F(publicIp);
        }

        /// <summary>
        /// Storage and state are loaded before the session is assigned so that the SdpSession
        /// setter has somewhere to persist to. If tenantId is null, OriginalTenantId from the
        /// loaded state is used. If both are null the method returns early, leaving Certificates
        /// and the session unset.
        /// </summary>
        public void Configure(string tenantId, DorlaTor.Core.Sdp.Session sdpSession)
        {
            serviceContextStorage = InitializeStorage();
            SetServiceState(serviceContextStorage.Load());
            if (tenantId == null)
            {
                tenantId = OriginalTenantId;
                if (tenantId == null)
                {
                    return;
                }
            }
            var appDataDir = MigrateTenantDirectory(DorlaTorProcess.GetAppDataDirectory(tenantId), tenantId);
            Certificates = new SdpCertificates(appDataDir);
            if (sdpSession != null)
            {
                SdpSession = sdpSession;
                SdpSessionLoadedFromCache = false;
            }
            else if (!string.IsNullOrWhiteSpace(serviceContextState.ProtectedSdpSession))
            {
                string sdpSessionPlain = StringProtection.Unprotect(serviceContextState.ProtectedSdpSession);
                // Assigns the field rather than the property, which skips re-protecting and
                // re-saving a value that came from storage.
                currentSdpSession = DorlaTor.Core.Sdp.Session.Parse(sdpSessionPlain);
                SdpSessionLoadedFromCache = true;
            }
        }

        public void SetServiceState(ServiceContextState serviceContextState)
        {
            this.serviceContextState = serviceContextState;
        }

        /// <summary>
        /// Disarming the timer first stops a pending expiration check from running against a folder
        /// being emptied. It stays disarmed until the interval is restarted or set again.
        /// </summary>
        public void ClearTenantCerts()
        {
            lock (certificatesLock)
            {
                certificatesExpirationTimer.Change(Timeout.Infinite, Timeout.Infinite);
                Certificates.CleanCertFolder();
            }
        }

        public bool LogoutDevice()
        {
            return LogoutDevice(serviceContextState);
        }

        /// <summary>
        /// Works without an instance by loading the state from the service app data directory
        /// rather than using this object's state.
        /// </summary>
        public static bool LogoutServiceDevice()
        {
            return LogoutDevice(InitializeStorage(DorlaTorProcess.GetSvcAppDataDirectory()).Load());
        }

        public void SetSessionUserSid(string sid)
        {
            serviceContextState.SessionUserSid = sid;
            serviceContextStorage.Save(serviceContextState);
        }

        /// <summary>
        /// Returns true when there is nothing to log out, meaning no state, no session, or no
        /// device or tenant id. Returns false when the expired token cannot be refreshed (the
        /// refresh yields null). Otherwise it returns the result of the logout call.
        /// </summary>
        private static bool LogoutDevice(ServiceContextState serviceContextState)
        {
            if (serviceContextState == null || serviceContextState.ProtectedSdpSession == null || serviceContextState.DeviceId == null || serviceContextState.TenantId == null)
            {
                return true;
            }

            var sdpSession = DorlaTor.Core.Sdp.Session.Parse(StringProtection.Unprotect(serviceContextState.ProtectedSdpSession));
            var smbWebApiClient = WebApi.NewSmbWebApiClient();

            if (sdpSession.HasAccessTokenExpired())
            {
                sdpSession = smbWebApiClient.RefreshTokens(sdpSession, throwsException: false);
            }

            if (sdpSession == null)
            {
                return false;
            }

            return smbWebApiClient.Logout(
                    new DorlaTor.Core.WebApiForSmb.SmbWebApiAuth(sdpSession.AccessToken, serviceContextState.TenantId, serviceContextState.DeviceId));
        }

        /// <summary>
        /// Must be paired with UnlockTokensForUpdate, normally in a finally block, or all later
        /// refreshes will block.
        /// </summary>
        public void LockTokensForUpdate()
        {
            tokensUpdateSemaphore.Wait();
        }

        public void UnlockTokensForUpdate()
        {
            tokensUpdateSemaphore.Release();
        }

        /// <summary>
        /// Refreshes only when a session exists and its access token has expired. Listeners are
        /// invoked while SdpSession still holds the old session. A null refresh result throws
        /// before the assignment, leaving the old session in place, and the finally block always
        /// releases the semaphore.
        /// </summary>
        public override void CheckAndRefreshTokensIfExpired()
        {
            LockTokensForUpdate();
            try
            {
                if (SdpSession?.HasAccessTokenExpired() == true)
                {
                    var refreshedSession = WebApi.NewSmbWebApiClient().RefreshTokens(SdpSession, throwsException: false);
                    if (refreshedSession != null)
                    {
                        OnTokensRefreshed?.Invoke(this, SdpSession, refreshedSession);
                        sessionTokenHandler.zkVMZOgVMtE(refreshedSession);
                    }
                    SdpSession = refreshedSession ?? throw new InvalidSdpSessionException($"refreshedSession is null");
                    logger.Trace("CheckAndRefreshTokensIfExpired - TcpToken refreshed");
                }
            }
            finally
            {
                UnlockTokensForUpdate();
            }
        }

        /// <summary>
        /// Measures against the real NotAfter rather than the midpoint, and a missing certificate
        /// counts as expiring. It either generates new certificates, reschedules the timer and
        /// returns CertificateGenerated, or loads the existing ones and returns EmptyState.
        /// </summary>
        public override CertificateUpdateResult CheckAndGenerateCertificates(string tenantId)
        {
            lock (certificatesLock)
            {
                if (CertificatesExpireSoon(GetNotAfter))
                {
                    logger.Debug($"regenerating certificates");
                    GenerateAndLoadDeviceCertificates(tenantId);
                    RestartClientCertRenewOnNextTimerCheck();
                    return CertificateUpdateResult.CertificateGenerated;
                }
                else
                {
                    Certificates.LoadDeviceCertificates();
                    return CertificateUpdateResult.EmptyState;
                }
            }
        }

        public override CertificateUpdateResult CheckAndLoadCertificates(string tenantId)
        {
            lock (certificatesLock)
            {
                Certificates.LoadDeviceCertificates();
                // Loads first, so the check sees the freshly loaded certificate. A missing or
                // past-NotAfter certificate maps to CertificateLoaded; otherwise EmptyState is
                // returned.
                return CertificatesExpireSoon(cert => cert.NotAfter) ? CertificateUpdateResult.CertificateLoaded : CertificateUpdateResult.EmptyState;
            }
        }

        /// <summary>
        /// With no certificate on disk it generates new ones. Otherwise it rotates them, keeping
        /// the device id from state or, failing that, from the user config.
        /// </summary>
        private void RotateDeviceCertificates(string tenantId)
        {
            if (!Certificates.CertificateExists())
            {
                GenerateAndLoadDeviceCertificates(tenantId);
            }
            else
            {
                var options = CertificateSubjectOptions.Create(tenantId, InstallationId, CountryCode, TimeZone);
                serviceContextState.TenantId = tenantId;
                var deviceId = Certificates.RotateCertificate(options, serviceContextState.DeviceId ?? userConfigManager.UserConfig?.DeviceId);
                OnDeviceCertificatesLoaded(deviceId);
            }
        }

        /// <summary>
        /// Tokens are refreshed first so that SdpSession.AccessToken is current when it is passed
        /// to certificate generation; this can throw if the refresh fails.
        /// </summary>
        private void GenerateAndLoadDeviceCertificates(string tenantId)
        {
            CheckAndRefreshTokensIfExpired();
            var options = CertificateSubjectOptions.Create(tenantId, InstallationId, CountryCode, TimeZone);
            serviceContextState.TenantId = tenantId;
            var deviceId = Certificates.GenerateAndLoadCertificates(options, SdpSession.AccessToken, clientAgent.ReportEvent, null, false);
            OnDeviceCertificatesLoaded(deviceId);
        }

        /// <summary>
        /// The caller supplies the access token and activation data. Passing isCertRotation false
        /// skips the device id consistency logging.
        /// </summary>
        public void GenerateAndLoadDeviceTenantCertificates(string tenantId, string accessToken, ActivationData activationData)
        {
            var options = CertificateSubjectOptions.Create(tenantId,
                InstallationId, CountryCode, TimeZone);
            serviceContextState.TenantId = tenantId;
            var deviceId = Certificates.GenerateAndLoadCertificates(options, accessToken, clientAgent.ReportEvent, activationData, true);
            OnDeviceCertificatesLoaded(deviceId, isCertRotation: false);
        }

        /// <summary>
        /// Publishes the new device id to the persisted state, the logger details and WebApi, then
        /// saves. The order matters: LogDeviceIdInconsistencies must read the old values before
        /// they are overwritten here.
        /// </summary>
        private void OnDeviceCertificatesLoaded(string deviceId, bool isCertRotation = true)
        {
            if (isCertRotation)
            {
                LogDeviceIdInconsistencies(deviceId);
            }

            serviceContextState.InstallationId = InstallationId;
            serviceContextState.DeviceId = deviceId;
            BasicLogger.LoggerDetails.DeviceId = serviceContextState.DeviceId;
            WebApi.DeviceId = serviceContextState.DeviceId;
            serviceContextStorage.Save(serviceContextState);
        }

        private void LogDeviceIdInconsistencies(string currentDeviceId)
        {
            // Reported only when both the old and new ids are non-empty and differ; a first
            // assignment from empty is not reported.
            if (serviceContextState.DeviceId != currentDeviceId && !string.IsNullOrEmpty(currentDeviceId) && !string.IsNullOrEmpty(serviceContextState.DeviceId))
            {
                logger.Info("DeviceId is not the same prev: " + serviceContextState.DeviceId + " current: " + currentDeviceId);
                clientAgent.ReportEvent(SnowplowEventExtensions.WithContextParam(SnowplowEventExtensions.WithContextParam(ReportingEvent.BuildEvent(string.Empty, "sdp|device_id|inconsistent"), "prev_deviceId", serviceContextState.DeviceId), "new_deviceId", currentDeviceId));
            }

            if (serviceContextState.InstallationId != InstallationId && !string.IsNullOrEmpty(InstallationId) && !string.IsNullOrEmpty(serviceContextState.InstallationId))
            {
                logger.Info("InstallationId is not the same prev: " + serviceContextState.InstallationId + " current: " + InstallationId);
                clientAgent.ReportEvent(SnowplowEventExtensions.WithContextParam(SnowplowEventExtensions.WithContextParam(ReportingEvent.BuildEvent(string.Empty, "sdp|installation_id|inconsistent"), "prev_installationId", serviceContextState.InstallationId), "new_installationId", InstallationId));
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The tenant is taken from state, or from the user config if
        /// state has none. Rotation happens once the certificate is past the midpoint of its
        /// validity or the troubleshooting flag requests it. Exceptions are logged rather than
        /// rethrown, and the finally block re-arms the one-shot timer so checks continue after a
        /// failure.
        /// </summary>
        public void OnCertificatesExpirationCheck(object state)
        {
            lock (certificatesLock)
            {
                try
                {
                    var tenantId = serviceContextState?.TenantId ?? userConfigManager.UserConfig?.TenantId;

                    if (!string.IsNullOrWhiteSpace(tenantId)) //Check to avoid running this operation until the tenantid is loaded.
                    {
                        if (CertificatesExpireSoon(GetMidpointExpiry) || Troubleshooting.ClientCertRenewOnNextTimerCheck())
                        {
                            RotateDeviceCertificates(tenantId);
                            OnCertificatesRefreshed?.Invoke(this, EventArgs.Empty);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Unexpected exception during device certificates expiration check");
                }
                finally
                {
                    RestartClientCertRenewOnNextTimerCheck();
                }
            }
        }

        private void RestartClientCertRenewOnNextTimerCheck()
        {
            // The configured value, or 900 when it is null, passes through
            // Troubleshooting.ClientCertRenewCheckSeconds. A result of 900 fires the next check in
            // 15 minutes, while any negative result disarms the timer.
            var clientCertRenewOnNextTimerCheck = Troubleshooting.ClientCertRenewCheckSeconds(ClientCertificateRenewCheckSeconds ?? 900);
            var delay = clientCertRenewOnNextTimerCheck >= 0 ? TimeSpan.FromSeconds(clientCertRenewOnNextTimerCheck) : Timeout.InfiniteTimeSpan;

            SetCertificateCheckInterval(delay);
        }

        public void SetCertificateCheckInterval(TimeSpan delay)
        {
            // Sets only the due time; the infinite period keeps the timer one-shot.
            certificatesExpirationTimer.Change(delay, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Looks only at the first client certificate. A null Certificates or certificate returns
        /// true, which callers treat as a reason to generate certificates. NotAfter and NotBefore
        /// are local times, so comparing with DateTime.Now is consistent.
        /// </summary>
        private bool CertificatesExpireSoon(Func<System.Security.Cryptography.X509Certificates.X509Certificate2, DateTime> peakCertificateUsage, [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            var certificate = Certificates?.ClientCertificates?[0];
            if (certificate == null)
            {
                return true;
            }

            var rotationDate = peakCertificateUsage(certificate);
            logger.Info($"CertificatesExpirationCheck: regenerate at {rotationDate}, notBefore {certificate.NotBefore}, notAfter {certificate.NotAfter}. Caller: {caller}");

            return rotationDate <= DateTime.Now;
        }

        internal static DateTime GetNotAfter(System.Security.Cryptography.X509Certificates.X509Certificate2 cert) => cert.NotAfter;
        /// <summary>
        /// Averages the tick counts. For example, a certificate valid for 30 days reaches its
        /// midpoint 15 days after NotBefore, and rotation starts then.
        /// </summary>
        internal static DateTime GetMidpointExpiry(System.Security.Cryptography.X509Certificates.X509Certificate2 cert) => new DateTime((cert.NotBefore.Ticks + cert.NotAfter.Ticks) / 2);

        /// <summary>
        /// A null or empty directory falls back to the default app data directory.
        /// </summary>
        private static IStorage<ServiceContextState> InitializeStorage(string appDataDirectory = null)
        {
            var directory = appDataDirectory.IsNullOrEmpty() ? DorlaTorProcess.GetAppDataDirectory() : appDataDirectory;
            logger.Info($"{nameof(InitializeStorage)}: Using \"{directory}\" as storage location");
            return FileStorage<ServiceContextState>.ForDirectory(directory);
        }

        public string BuildLocalUserEmail(string fakeServerDomain)
        {
            logger.Info($"Building local user email");

            // Spaces in the user name become underscores, and an empty name becomes "localuser".
            // The machine name, when present, is appended after a dot, followed by "@", the given
            // domain and ".local".
            var localUserName = string.IsNullOrWhiteSpace(UserName) ? "localuser" : UserName.Replace(' ', '_');
            try
            {
                var currentMachineName = System.Environment.MachineName;
                var machineSuffix = string.IsNullOrWhiteSpace(currentMachineName) ? "" : $".{currentMachineName}";
                return $"{localUserName}{machineSuffix}@{fakeServerDomain}.local";
            }
            catch (Exception ex)
            {
                // Reading the machine name can throw, so the fallback builds the same address
                // without the machine suffix.
                logger.Warn(ex, $"Failed to get machine name");
                return $"{localUserName}@{fakeServerDomain}.local";
            }
        }

        #region ISessionEventListener

        /// <summary>
        /// Session start events need no handling here.
        /// </summary>
        void ISessionEventListener.OnSessionStarting(SessionEventArgs userSession)
        {
        }

        void ISessionEventListener.OnSessionStarted(SessionEventArgs userSession)
        {
        }

        /// <summary>
        /// Drops the in-memory session and replaces the state with a fresh one that keeps only
        /// OriginalTenantId and SessionUserSid. The device id, tenant id and protected session are
        /// therefore cleared on disk as well, while certificates stay untouched.
        /// </summary>
        void ISessionEventListener.OnSessionEnded(SessionEventArgs userSession)
        {
            currentSdpSession = null;
            var prevServiceContextState = new ServiceContextState();
            prevServiceContextState.OriginalTenantId = serviceContextState.OriginalTenantId;
            prevServiceContextState.SessionUserSid = serviceContextState.SessionUserSid;
            serviceContextState = prevServiceContextState;

            serviceContextStorage.Save(prevServiceContextState);
        }
        #endregion
    }
}
