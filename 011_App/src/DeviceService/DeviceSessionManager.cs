/*
 * Keeps a device's signed-in session and client certificates current and saved between runs.
 * Initialize loads a stored state record from file storage and restores the protected session
 * string from it. Later changes to the session or the device identity are written back through
 * that same record. Token refreshes are serialized by a one-slot semaphore, while certificate
 * checks, regeneration and timer rescheduling run under a separate monitor lock; regeneration
 * takes the monitor first and then the semaphore, through the token refresh. A one-shot timer
 * re-arms itself after every check and renews certificates once they pass the midpoint of their
 * validity.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Storage;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;
using Timer = System.Threading.Timer;

namespace DeviceService
{
    public class DeviceSessionManager : DeviceContext, ISessionLifecycle
    {
        /// <summary>
        /// Fallback check interval used whenever CheckIntervalSeconds is null, i.e. one check per
        /// hour.
        /// </summary>
        private const int IdleCheckTimerIntervalSecondsDefault = 3600;

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private ClientHost _eventReporter;
        private readonly SessionSink _ipcProvider;
        /// <summary>
        /// Created disabled and used only as a one-shot timer, so each check must re-arm it.
        /// </summary>
        private readonly Timer _certificatesExpirationCheckTimer;
        /// <summary>
        /// Guards certificate loading, regeneration and timer changes; callbacks and public calls
        /// take it so they never interleave.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// One slot, so only one token refresh runs at a time; SemaphoreSlim is not reentrant, so a
        /// holder must not call CheckAndRefreshTokensIfExpired.
        /// </summary>
        private readonly SemaphoreSlim _semaphoreAccessToken = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Null means "use IdleCheckTimerIntervalSecondsDefault".
        /// </summary>
        private int? _expirationIntervalSeconds;
        /// <summary>
        /// Persisted record mirrored to _storage; it is null until Initialize runs, and DeviceId
        /// and TenantId read from it without a null check.
        /// </summary>
        private ServiceContextState _storedState;
        private IStorage<ServiceContextState> _storage;
        private Session _sdpSession;

        [DllImport("SysIdUtils.dll", EntryPoint = "GenerateInstallationId", CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GenerateInstallationId();

        private string _installationId;

        private event SessionRefreshedHandler SessionRefreshed;

        private event EventHandler CertificatesRenewed;

        public void AddSessionRefreshedHandler(SessionRefreshedHandler handler) => SessionRefreshed += handler;

        public void RemoveSessionRefreshedHandler(SessionRefreshedHandler handler) => SessionRefreshed -= handler;

        public void AddCertificatesRenewedHandler(EventHandler handler) => CertificatesRenewed += handler;

        public void RemoveCertificatesRenewedHandler(EventHandler handler) => CertificatesRenewed -= handler;

        public bool IsSessionRestored { get; set; }
        public bool IsTokenRefreshPending { get; set; }
        public bool? LastRefreshOutcome { get; set; }
        public SessionSecretPair SessionSecrets { get; set; }
        public bool IsReady { get; set; }


        public override Session SdpSession
        {
            get => _sdpSession;
            // Before Initialize has loaded _storedState, only the field changes; afterwards each
            // assignment also re-protects the session string and saves the record.
            set
            {
                _sdpSession = value;
                if (_storedState != null)
                {
                    _storedState.ProtectedSdpSession = StringProtection.Protect(value.ToString());
                    _storage.Save(_storedState);
                }
            }
        }

        public bool IsInitializing { get; set; } = true;
        public UserState CurrentUserState { get; set; }
        public string UserEmail { get; set; }

        /// <summary>
        /// Computed by the native call on first use and cached; a null result leaves the cache
        /// empty, so the next read calls again.
        /// </summary>
        public string InstallationId => _installationId ??= GenerateInstallationId();

        public string DeviceId => _storedState.DeviceId;

        public string TenantId => _storedState.TenantId;

        public string HostName { get; set; }
        public string OsVersion { get; set; }

        /// <summary>
        /// Falls back to the fixed code "IV" when the current region yields no two-letter name.
        /// </summary>
        public string RegionCode =>
            RegionInfo.CurrentRegion.TwoLetterISORegionName switch
            {
                var v when string.IsNullOrEmpty(v) => "IV",
                var v => v
            };

        public string TimeZoneId =>
            TimeZoneConverter.TZConvert.WindowsToIana(TimeZoneInfo.Local.Id, "001");

        internal SessionPhase SessionPhase { get; set; }

        public int? CheckIntervalSeconds
        {
            get => _expirationIntervalSeconds;
            // Any real change re-arms the timer at once with the new interval, so the next check
            // uses it.
            set
            {
                lock (_lock)
                {
                    // Lifted comparisons are false when either side is null, so this early return
                    // happens only when both the old and new values are negative.
                    if (value < 0 && _expirationIntervalSeconds < 0)
                    {
                        return;
                    }

                    if (value != _expirationIntervalSeconds)
                    {
                        var oldInterval = _expirationIntervalSeconds;
                        _expirationIntervalSeconds = value;
                        ScheduleCertificatesExpirationCheck();
                        _logger.Debug($"CertificatesExpirationCheck: interval changed {oldInterval ?? IdleCheckTimerIntervalSecondsDefault} -> {_expirationIntervalSeconds ?? IdleCheckTimerIntervalSecondsDefault}. Rescheduling the check.");
                    }
                }
            }
        }

        public DeviceSessionManager(ClientHost a,
            SessionSink e)
        {
            _eventReporter = a;
            _ipcProvider = e;
            // Due time and period are both infinite, so no check runs until
            // ScheduleCertificatesExpirationCheck arms the timer.
            _certificatesExpirationCheckTimer = new Timer(OnCertificatesExpirationCheck, null, Timeout.Infinite, Timeout.Infinite);
            var core = DorlaTor.Core.Utils.GetCurrentAppVersion.ToString();
            AppName = DorlaTorProcess.ProductName;
            // For example, app version 5.2 gives "win_5.2".
            AppVersion = $"win_{core}";
        }

        public void SendStatusMessage(string installationId)
        {
            _eventReporter.dNu0oOTVSo(installationId);
        }


        /// <summary>
        /// Must run before any member that touches _storage or _storedState.
        /// </summary>
        public void Initialize(string dorlaTorDataFolder, Session sessionOverride)
        {
            var appDataDirectory = DorlaTorProcess.GetAppDataDirectory(dorlaTorDataFolder);
            Certificates = new SdpCertificates(appDataDirectory);

            _storage = InitializeStorage();
            _storedState = _storage.Load();
            // An override goes through the property setter, so it is protected and saved
            // immediately, and initialization is marked finished.
            if (sessionOverride is not null)
            {
                SdpSession = sessionOverride;
                IsInitializing = false;
                return;
            }

            // A restored session is set on the field directly, so nothing is written back, and
            // IsInitializing stays true.
            if (!string.IsNullOrWhiteSpace(_storedState.ProtectedSdpSession))
            {
                var sdpSession = StringProtection.Unprotect(_storedState.ProtectedSdpSession);
                _sdpSession = Session.Parse(sdpSession);
                IsInitializing = true;
            }
        }


        public void ClearCertificates()
        {
            lock (_lock)
            {
                // Disarms the timer first, so no expiration check runs against the emptied folder
                // until something reschedules it.
                _certificatesExpirationCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
                Certificates.CleanCertFolder();
            }
        }

        /// <summary>
        /// Uses the record already loaded by Initialize.
        /// </summary>
        public bool LogoutCurrent() => VerifySession(_storedState);

        /// <summary>
        /// Static, so it works without an instance by loading the record kept under the service
        /// data directory.
        /// </summary>
        public static bool LogoutFromService()
        {
            var dataFolder = DorlaTorProcess.GetSvcAppDataDirectory();
            var storage = InitializeStorage(dataFolder);
            var state = storage.Load();
            return VerifySession(state);
        }

        private static bool VerifySession(ServiceContextState state)
        {
            // With no stored session or identity there is nothing to sign out of, so this counts
            // as success.
            if (state is null || state.ProtectedSdpSession is null || state.DeviceId is null ||
                state.TenantId is null)
            {
                return true;
            }

            var sdpSession = Session.Parse(StringProtection.Unprotect(state.ProtectedSdpSession));
            var client = WebApi.NewSmbWebApiClient(eventReportingService: null);
            if (sdpSession.HasAccessTokenExpired())
            {
                sdpSession = client.RefreshTokens(sdpSession, false);
            }

            // Reached when the token refresh returned no session; the logout is reported as
            // failed.
            if (sdpSession == null)
            {
                return false;
            }

            return client.Logout(new SmbWebApiAuth(sdpSession.AccessToken, state.TenantId, deviceId: state.DeviceId));
        }

        /// <summary>
        /// Each Acquire must be paired with one Release.
        /// </summary>
        public void AcquireRefreshLock()
        {
            _semaphoreAccessToken.Wait();
        }

        public void ReleaseRefreshLock()
        {
            _semaphoreAccessToken.Release();
        }

        public override void CheckAndRefreshTokensIfExpired()
        {
            AcquireRefreshLock();
            try
            {
                var currentSdpSession = SdpSession;
                // A null session compares as not true, so nothing is refreshed.
                if (currentSdpSession?.HasAccessTokenExpired() == true)
                {
                    var client = WebApi.NewSmbWebApiClient(eventReportingService: null);
                    var refreshedSession = client.RefreshTokens(SdpSession, false);
                    if (refreshedSession is not null)
                    {
                        // Handlers run before SdpSession is replaced, so oldSdpSession still holds
                        // the previous session.
                        SessionRefreshed?.Invoke(sender: this, oldSdpSession: SdpSession,
                            newSdpSession: refreshedSession);
                        _ipcProvider.We3POjdpAv(refreshedSession);
                    }

                    // A failed refresh throws here; the finally block still frees the semaphore.
                    SdpSession = refreshedSession ??
                                 throw new InvalidSdpSessionException("refreshedSession is null");
                    _logger.Trace("CheckAndRefreshTokensIfExpired - TcpToken refreshed");
                }
            }
            finally
            {
                ReleaseRefreshLock();
            }
        }

        /// <summary>
        /// Regenerates only when the current certificate is missing or past NotAfter, and then
        /// re-arms the timer for the new certificate.
        /// </summary>
        public override CertificateUpdateResult CheckAndGenerateCertificates(string tenantId)
        {
            lock (_lock)
            {
                var currentClientCertificateExpired = IsClientCertificateExpired(
                    GetExpirationDate, nameof(CheckAndGenerateCertificates));
                if (currentClientCertificateExpired)
                {
                    RegenerateCertificates(tenantId);
                    ScheduleCertificatesExpirationCheck();

                    return CertificateUpdateResult.CertificatesGenerated;
                }

                // Certificates has already been generated, just load the existing certificates.
                Certificates.LoadDeviceCertificates();

                return CertificateUpdateResult.CertificatesUnchanged;
            }
        }

        /// <summary>
        /// Loads the certificates first and reports LoadedAndUpdated when the loaded one is already
        /// past NotAfter; it does not regenerate anything itself.
        /// </summary>
        public override CertificateUpdateResult CheckAndLoadCertificates(string tenantId)
        {
            lock (_lock)
            {
                Certificates.LoadDeviceCertificates();

                var currentClientCertificateExpired = IsClientCertificateExpired(
                    cert => cert.NotAfter, nameof(CheckAndLoadCertificates));
                if (currentClientCertificateExpired)
                {
                    return CertificateUpdateResult.LoadedAndUpdated;
                }

                // Certificate has already been generated, just load the existing certificates.
                return CertificateUpdateResult.CertificatesUnchanged;
            }
        }

        /// <summary>
        /// Callers hold _lock. Tokens are refreshed first because the access token goes into
        /// certificate generation.
        /// </summary>
        void RegenerateCertificates(string tenantId)
        {
            CheckAndRefreshTokensIfExpired();
            var csrCreationOptions =
                CertificateSubjectOptions.Create(tenantId, InstallationId, RegionCode, TimeZoneId);
            _storedState.TenantId = tenantId;
            var newDeviceId = Certificates.GenerateAndLoadCertificates(csrCreationOptions,
                SdpSession.AccessToken, e => _eventReporter.mSbYviUmpl(e));
            // Mismatches are reported only when both IDs are non-empty and differ, so the first
            // generation, with no stored ID, raises no event.
            if (_storedState.DeviceId != newDeviceId && !string.IsNullOrEmpty(newDeviceId) &&
                !string.IsNullOrEmpty(_storedState.DeviceId))
            {
                _logger.Info($"DeviceId is not the same prev: {_storedState.DeviceId} current: {newDeviceId}");
                _eventReporter.mSbYviUmpl(ReportingEvent.BuildEvent(string.Empty, "sdp|device_id|inconsistent")
                    .WithContextParam("prev_deviceId", _storedState.DeviceId).WithContextParam("new_deviceId", newDeviceId));
            }
            if (_storedState.InstallationId != InstallationId &&
                !string.IsNullOrEmpty(InstallationId) &&
                !string.IsNullOrEmpty(_storedState.InstallationId))
            {
                _logger.Info($"InstallationId is not the same prev: {_storedState.InstallationId} " +
                                             $"current: {InstallationId}");
                _eventReporter.mSbYviUmpl(ReportingEvent
                    .BuildEvent(string.Empty, "sdp|installation_id|inconsistent").WithContextParam(
                        "prev_installationId", _storedState.InstallationId).WithContextParam("new_installationId",
                        InstallationId));
            }


            // Saves the new identity, pushes the device ID to the logger, the event reporter and
            // WebApi, then saves the record.
            _storedState.InstallationId = InstallationId;
            _storedState.DeviceId = newDeviceId;
            BasicLogger.LoggerDetails.DeviceId = _storedState.DeviceId;
            _eventReporter.rEdY02TTVH(_storedState.DeviceId);
            WebApi.DeviceId = _storedState.DeviceId;
           
            _storage.Save(_storedState);
        }

        /// <summary>
        /// Timer callback. Without a stored tenant, certificates were never generated, so the check
        /// is skipped.
        /// </summary>
        void OnCertificatesExpirationCheck(object state)
        {
            lock (_lock)
            {
                try
                {
                    var tenantId = _storedState?.TenantId;
                    if (!string.IsNullOrWhiteSpace(tenantId))
                    {
                        var isClientCertificateExpired = IsClientCertificateExpired(
                            GetMidpointDate,
                            nameof(OnCertificatesExpirationCheck));

                        // Renews once the certificate's validity midpoint has passed, or when the
                        // troubleshooting switch asks for renewal on the next check.
                        if (isClientCertificateExpired || Troubleshooting.ClientCertRenewOnNextTimerCheck())
                        {
                            RegenerateCertificates(tenantId);
                            CertificatesRenewed?.Invoke(sender: this, EventArgs.Empty);
                        }
                    }
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Unexpected exception during device certificates expiration check");
                }
                finally
                {
                    // Re-arms the one-shot timer even after a failure, so checks keep running.
                    ScheduleCertificatesExpirationCheck();
                }
            }
        }

        void ScheduleCertificatesExpirationCheck()
        {
            // Callers hold _lock. The troubleshooting helper may replace the configured value.
            int interval;
            var checkIntervalSeconds = CheckIntervalSeconds;
            interval = Troubleshooting.ClientCertRenewCheckSeconds(checkIntervalSeconds ?? IdleCheckTimerIntervalSecondsDefault);

            // A negative result disables the timer; for example, null gives 3600, which fires once
            // after an hour.
            var dueTime = interval >= 0
                ? TimeSpan.FromSeconds(interval)
                : Timeout.InfiniteTimeSpan;
            _certificatesExpirationCheckTimer.Change(dueTime, Timeout.InfiniteTimeSpan);
        }

        bool IsClientCertificateExpired(Func<X509Certificate2, DateTime> getDateTime,
            [CallerMemberName] string caller = null)
        {
            // A missing certificate counts as expired, so callers generate a new one.
            var currentClientCertificate = Certificates?.ClientCertificates?[0];
            if (currentClientCertificate == null)
            {
                return true;
            }

            var dateTime = getDateTime(currentClientCertificate);
            _logger.Info(
                $"CertificatesExpirationCheck: regenerate at {dateTime}, notBefore {currentClientCertificate.NotBefore}, notAfter {currentClientCertificate.NotAfter}. Caller: {caller}");
            // Compared with local time, which matches the local NotBefore and NotAfter values of
            // X509Certificate2.
            var result = dateTime <= DateTime.Now;
            return result;
        }

        static IStorage<ServiceContextState> InitializeStorage(string a = null)
        {
            // A null or empty argument selects the default app data directory.
            var directory = a.IsNullOrEmpty() ? DorlaTorProcess.GetAppDataDirectory() : a;
            _logger.Info("InitializeStorage: Using \"" + directory + "\" as storage location");
            return FileStorage<ServiceContextState>.ForDirectory(directory);
        }

        void ISessionLifecycle.OnSessionStarting(SessionPhase a)
        {
        }

        void ISessionLifecycle.OnSessionStarted(SessionPhase a)
        {
        }

        /// <summary>
        /// Drops the session through the field, which skips the setter's save, then replaces and
        /// saves an empty record, clearing the stored DeviceId, TenantId and protected session.
        /// </summary>
        void ISessionLifecycle.OnSessionEnded(SessionPhase a)
        {
            _sdpSession = null;
            var createNew = new ServiceContextState();
            _storedState = createNew;
            _storage.Save(createNew);
        }

        internal static DateTime GetExpirationDate(X509Certificate2 certificate) => certificate.NotAfter;

        /// <summary>
        /// Averages the ticks of both bounds; for example, a certificate valid for 90 days reaches
        /// its midpoint on day 45.
        /// </summary>
        internal static DateTime GetMidpointDate(X509Certificate2 certificate) =>
            new DateTime((certificate.NotBefore.Ticks + certificate.NotAfter.Ticks) / 2);

        public delegate void SessionRefreshedHandler(object sender, Session oldSdpSession, Session newSdpSession);
    }
}
