/*
 * Holds the device-side service context for the agent: the persisted ServiceContextState (device
 * id, tenant, protected SDP session, last known public IP), the live SDP session and the client
 * certificates. Configure must run first, because it creates the file storage, loads the saved
 * state, reconciles the cached public IP and builds SdpCertificates over the tenant's hashed
 * directory. A one-shot timer, re-armed by AdjustRenewTimer, drives OnCertificatesExpirationCheck,
 * which rotates certificates once they pass their validity midpoint; generation and rotation feed
 * the server's device id back through SyncDeviceIdentity. _contextLock guards _context and its
 * saves, _clientCertificateRenewCheckSecondsLock guards certificate and timer work, and a
 * semaphore serializes token refreshes. Static helpers serve uninstall by reading the service's
 * storage directly.
 */
using DeviceIdentity;
using DeviceState;
using NLog;
using DorlaTor.Agent.Analytics;
using DorlaTor.Core;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Storage;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.WebApiInterface.Object;
using DorlaTor.Service;
using SessionEvents;
using SessionTracking;
using SettingsStorage;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using VpnStatusSnapshot;
using ConfigurationManager = DorlaTor.Core.Configuration.ConfigurationManager;

namespace DorlaTor.Device
{
    public class DeviceSessionContext : DorlaTor.Core.DeviceContext, ISessionListener, IDeviceContextState, DorlaTor.Core.IDeviceContext
    {
        #region Members and Props

        /// <summary>
        /// Fifteen minutes; used by AdjustRenewTimer whenever ClientCertificateRenewCheckSeconds is
        /// null, which is why the setter's log prints 15 * 60 for a null value.
        /// </summary>
        private const int DefaultRenewCheckSeconds = 900;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly HardwareIdentityProvider _identitySource;
        private YarkonEventReporter _yarkonApiWrapper;
        private readonly ISessionTracker _sessionTracker;

        /// <summary>
        /// Fires when <see cref="CheckAndRefreshTokensIfExpired"/> performed a refresh and obtained a new session.
        /// </summary>
        public event SdpSessionRefreshedHandler OnTokensRefreshed;

        /// <summary>
        /// Fires whenever the client certificates are (re)checked/(re)loaded.
        /// </summary>
        public event EventHandler OnCertificatesRefreshed;
        private readonly UserConfigManager _userConfigManager;
        /// <summary>
        /// Created disarmed and always re-armed with an infinite period, so it fires once per
        /// arming; OnCertificatesExpirationCheck re-arms it in its finally block to form a chain of
        /// single checks.
        /// </summary>
        private readonly System.Threading.Timer _certExpirationCheckTimer;
        /// <summary>
        /// Besides the interval, this lock serializes every certificate load, generation, rotation
        /// and timer change, so a timer tick never runs alongside CheckAndGenerateCertificates or
        /// ClearTenantCerts.
        /// </summary>
        private readonly Object _clientCertificateRenewCheckSecondsLock = new Object();

        /// <summary>
        /// Capacity one and not reentrant: a thread that took it through LockTokensForUpdate must
        /// release it before calling CheckAndRefreshTokensIfExpired, or it waits on itself.
        /// </summary>
        private readonly SemaphoreSlim _tokensUpdateLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Null means the 900-second default; a negative value makes AdjustRenewTimer park the
        /// timer indefinitely.
        /// </summary>
        private int? _clientCertificateRenewCheckSeconds;

        private ServiceContextState _context;
        private readonly object _contextLock = new object();
        /// <summary>
        /// Volatile because IsAgentIpCached reads it without taking _contextLock, while writers set
        /// it inside the lock.
        /// </summary>
        private volatile bool _lastKnownPublicIpValidatedThisSession;
        /// <summary>
        /// True after a state was applied or the last save succeeded;
        /// PersistLastKnownPublicIpUnsafe skips an unchanged IP only while it is true, so a failed
        /// save leads to another write attempt next time.
        /// </summary>
        private bool _identityPersistenceRequested;
        private IStorage<ServiceContextState> _storage;
        private Session _sdpSession;
        private string _installationId;
        private readonly ConfigurationManager _configurationManager;
        /// <summary>
        /// Set after the first missing-device-id report so later ticks log at trace level; cleared
        /// once rotation finds a device id again.
        /// </summary>
        private bool _missingDeviceIdReported;
        /// <summary>
        /// Same once-only reporting for a missing tenant, reset by OnCertificatesExpirationCheck
        /// when a tenant resolves.
        /// </summary>
        private bool _missingTenantIdReported;

        /// <summary>
        /// Seconds between periodic checks for client certificates expiration and renewal.
        /// </summary>
        public int? ClientCertificateRenewCheckSeconds
        {
            get => _clientCertificateRenewCheckSeconds;
            set
            {
                lock (_clientCertificateRenewCheckSecondsLock)
                {
                    // Lifted comparison: a null old value never counts as negative, so only a
                    // change from one negative value to another is ignored, e.g. -1 to -5 keeps -1
                    // and the timer stays off.
                    if (value < 0 && _clientCertificateRenewCheckSeconds < 0)
                        return;

                    // Writing the same value does not reschedule; a different one restarts the
                    // countdown from now through AdjustRenewTimer.
                    if (value != _clientCertificateRenewCheckSeconds)
                    {
                        var oldValue = _clientCertificateRenewCheckSeconds;
                        _clientCertificateRenewCheckSeconds = value;
                        AdjustRenewTimer();
                        Log.Info($"CertificatesExpirationCheck: interval changed {oldValue ?? 15 * 60} -> {_clientCertificateRenewCheckSeconds ?? 15 * 60}. Rescheduling the check.");
                    }
                }
            }
        }

        /// <summary>
        /// Indicates if vpn client tunnel needs to use swg
        /// </summary>
        public bool IsSwgEnabled { get; set; }

        /// <summary>
        /// Contains the session secret obtained from the backend.
        /// </summary>
        public SessionSecretPair SessionSecret { get; set; }
        public bool CancelAutoSignIn { get; set; }
        
        /// <summary>
        /// The getter returns the cached field only; the setter also writes the protected form into
        /// _context and saves it, so the on-disk session follows every assignment made through this
        /// property.
        /// </summary>
        public override Session SdpSession
        {
            get => _sdpSession;
            set
            {
                _sdpSession = value;

                // Sync service context so that the sdp session does not become stale
                lock (_contextLock)
                {
                    if (_context != null)
                    {
                        _context.ProtectedSdpSession = StringProtection.Protect(value.ToString());
                        SaveContextUnsafe(_context);
                    }
                }
            }
        }

        /// <summary>
        /// Starts true; Configure sets it false when the caller hands in a live session instead of
        /// relying on the persisted one.
        /// </summary>
        public bool SdpSessionLoadedFromCache { get; set; } = true;

        public UserState UserState { get; set; }
        public string PlanId { get; set; }
        /// <summary>
        /// Null until a context has been loaded or applied.
        /// </summary>
        public string SessionUserSid => _context?.SessionUserSid;

        /// <summary>
        /// Computed lazily on first read and then cached; the constructor reads it, so the hardware
        /// identity is resolved when the object is built.
        /// </summary>
        public string InstallationId
        {
            get
            {
                if (_installationId == null)
                {
                    // The id itself comes from the identity provider; idSource and the serial
                    // numbers below are gathered only for the log line.
                    _installationId = _identitySource.GetInstallationId();
                    string idSource;
                    // Any architecture other than x64 takes the system UUID branch, not only Arm.
                    if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
                    {
                        idSource = "Cpuid=" + _identitySource.GetCpuId();
                    }
                    else // arm
                    {
                        idSource = "SystemUUID=" + _identitySource.GetUuid();
                    }
                    Log.Info($"Installation Id '{_installationId}' generated based on {idSource}" +
                                $" BaseboardSerialNumber='{_identitySource.GetBaseboardSerial()}'" +
                                $" BiosSerialNumber='{_identitySource.GetBiosSerial()}'");
                }
                return _installationId;
            }
            // A non-null value suppresses generation; assigning null makes the next read
            // regenerate and log again.
            set => _installationId = value;
        }

        public string DeviceId
        {
            get
            {
                // Requires a loaded context; before Configure or ApplyServiceContextState has set
                // _context this dereferences null.
                return _context.DeviceId;
            }
        }

        public string TenantId
        {
            get
            {
                // Tenant and user ids are read from the identity store on each access, never
                // cached here.
                return _configurationManager.Identity.getTenantId();
            }
        }

        public string UserId
        {
            get
            {
                return _configurationManager.Identity.getUserId();
            }
        }

        public string OriginalTenantId
        {
            get
            {
                // The most recently used tenant; Configure falls back to it for the certificate
                // path and SaveContextUnsafe stamps it into every save.
                return _configurationManager.Identity.getRecentTenantId();
            }
        }

        public string UserSid { get; set; }

        public string UserProfileDir { get; set; }

        public string CountryCode
        {
            get
            {
                // Derived from the current OS region; when that yields an empty name, the fixed
                // two-letter code below is reported instead.
                var countryCode = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
                if (string.IsNullOrEmpty(countryCode))
                {
                    countryCode = "IV";
                }
                return countryCode;
            }
        }

        public string TimeZone => TimeZoneIds.LocalIana;

        public SettingsStore CurrentUserSession { get; set; }
        public string UserName { get; set; }

        #endregion

        /// <summary>
        /// Wiring only: no storage, context or certificates exist until Configure runs.
        /// </summary>
        public DeviceSessionContext(
            YarkonEventReporter yarkonApiWrapper,
            ISessionTracker sessionTracker,
            UserConfigManager userConfigManager,
            ConfigurationManager configurationManager,
            HardwareIdentityProvider identitySource)
        {
            _identitySource = identitySource;
            _userConfigManager = userConfigManager;
            _yarkonApiWrapper = yarkonApiWrapper;
            _sessionTracker = sessionTracker;
            _configurationManager = configurationManager;

            // Due time and period both infinite, so the timer stays idle until AdjustRenewTimer or
            // RescheduleCertificateCheck arms it.
            _certExpirationCheckTimer = new System.Threading.Timer(OnCertificatesExpirationCheck, null, Timeout.Infinite, Timeout.Infinite);
            _yarkonApiWrapper.DeviceId = InstallationId;
            var version = Utils.GetCurrentAppVersion.ToString();
            AppName = DorlaTorProcess.ProductName;
            // Platform prefix and version joined by an underscore, e.g. prefix P and version 1.2.3
            // give P_1.2.3.
            AppVersion = Utils.OsPlatformPrefix + "_" + version;
        }

        private static string MigrateToHashedDirectory(string path, string tenantId, bool moveContents = false)
        {
            // Private wrapper that lets Configure move the legacy folder's contents into the
            // hashed one.
            return TenantDirectoryHelper.MigrateToHashedDirectory(path, tenantId, moveContents);
        }

        internal static string GetHashedTenantDirectoryName(string tenantId)
        {
            return TenantDirectoryHelper.GetHashedTenantId(tenantId);
        }

        internal static string MigrateLegacyTenantDirectory(string path, string tenantId)
        {
            // Same migration but leaves contents in place, for callers outside this class.
            return TenantDirectoryHelper.MigrateToHashedDirectory(path, tenantId, false);
        }

        /// <inheritdoc/>
        public void SetDefaultRotationInterval()
        {
            // Goes through the property setter, so the timer is rescheduled only if the interval
            // actually changes.
            ClientCertificateRenewCheckSeconds = DefaultRenewCheckSeconds;
        }

        internal bool IsAgentIpCached()
        {
            return _lastKnownPublicIpValidatedThisSession;
        }

        /// <summary>
        /// Order matters: storage must exist and state be loaded before the public-IP
        /// reconciliation, and both run even when the method later returns early without
        /// certificates.
        /// </summary>
        public void Configure(string certAppDataPath, Session sdpSession)
        {
            _storage = InitializeStorage();
            ApplyServiceContextState(_storage.Load());
            DiscardLegacyPublicIp();
            RestorePersistedPublicIp();

            // With no explicit path the tenant id doubles as the folder name; if no recent tenant
            // is known either, Certificates stays unset and no cached session is restored.
            if (certAppDataPath == null)
            {
                certAppDataPath = OriginalTenantId;
                if (certAppDataPath == null)
                {
                    return;
                }
            }
            // The tenant folder under app data is migrated to its hashed name, moving contents,
            // and SdpCertificates works from the migrated path.
            var path = MigrateToHashedDirectory(DorlaTorProcess.GetAppDataDirectory(certAppDataPath), certAppDataPath, true);
            Certificates = new SdpCertificates(path, _configurationManager);

            // A caller-supplied session wins over the cache; assigning through the property also
            // persists it.
            if (sdpSession != null)
            {
                SdpSession = sdpSession;
                SdpSessionLoadedFromCache = false;
                return;
            }

#pragma warning disable CS0618
            if (!string.IsNullOrWhiteSpace(_context.ProtectedSdpSession))
            {
                var unprotectedSession = StringProtection.Unprotect(_context.ProtectedSdpSession);
                // Assigns the field rather than the property, so restoring from disk does not
                // immediately write the same session back.
                _sdpSession = Session.Parse(unprotectedSession);
                SdpSessionLoadedFromCache = true;
            }
#pragma warning restore CS0618
        }

        /// <summary>
        /// Accepts null; the context is swapped under the lock and the persistence flag is set as
        /// if the loaded state already matches disk.
        /// </summary>
        public void ApplyServiceContextState(ServiceContextState contextLoaded)
        {
            lock (_contextLock)
            {
                _context = contextLoaded;
                _identityPersistenceRequested = true;
            }

            // WebApi keeps its previous device id when the loaded state has none.
            if (!string.IsNullOrEmpty(contextLoaded?.DeviceId))
            {
                WebApi.DeviceId = contextLoaded.DeviceId;
            }
        }

        internal void SetStateStorage(IStorage<ServiceContextState> storage)
        {
            // Lets the owner supply storage directly; null is rejected rather than silently
            // disabling saves.
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        #region Public Methods

        /// <summary>
        /// Clears the client certificates for the current tenant
        /// </summary>
        public void ClearTenantCerts()
        {
            lock (_clientCertificateRenewCheckSecondsLock)
            {
                // Disarms the timer under the certificate lock, so an in-flight check finishes
                // before the folder is cleaned; nothing here re-arms it, that waits for the next
                // AdjustRenewTimer call.
                _certExpirationCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
                Certificates.CleanCertFolder();
            }
        }

        /// <returns>Returns true if there is nothing to log out, otherwise the result of the back-end logout</returns>
        public bool LogoutDevice()
        {
            // Uses this instance's current context; the static overload does the work.
            return LogoutDevice(_context);
        }
        #endregion Public Methods

        #region Uninstall

        /// <summary>
        /// Loads the service's persisted context, removes the tenant's certificate directory
        /// and logs the device out.
        /// </summary>
        public static bool LogoutFromServiceDirectory()
        {
            // Reads the service's own app-data storage, independent of any instance, so it can run
            // during uninstall.
            var context = InitializeStorage(DorlaTorProcess.GetSvcAppDataDirectory()).Load();

            // Cleanup swallows its own errors, so the logout below is still attempted when
            // deletion fails.
            CleanupTenantCertificates(context?.TenantId);

            return LogoutDevice(context);
        }

        public void SetSessionUserSid(string smbLastLoginUsername)
        {
            lock (_contextLock)
            {
                // The value is stored as SessionUserSid and saved immediately under the context
                // lock.
                _context.SessionUserSid = smbLastLoginUsername;
                SaveContextUnsafe(_context);
            }
        }

        /// <summary>
        /// Works on a parsed copy of the session; a refreshed token is used for the logout call but
        /// is never saved back.
        /// </summary>
        private static bool LogoutDevice(ServiceContextState context) // note: static method will not affect the original context
        {
            // Any missing piece means there is nothing registered to log out, reported as success.
            if (context == null || context.ProtectedSdpSession == null || context.DeviceId == null || context.TenantId == null)
                return true;

            var session = Session.Parse(StringProtection.Unprotect(context.ProtectedSdpSession));
            var smbWebApiClient = WebApi.NewSmbWebApiClient(null);

            if (session.HasAccessTokenExpired())
            {
                session = smbWebApiClient.RefreshTokens(session, false);
            }

            // A failed refresh yields null and the logout is reported as failed without contacting
            // the back end.
            if (session == null)
            {
                return false;
            }

            return smbWebApiClient.Logout(new SmbWebApiAuth(
                session.AccessToken, context.TenantId, deviceId: context.DeviceId));
        }

        /// <summary>
        /// Deletes the tenant's hashed certificate folder under program data, then the base folder
        /// if nothing else remains; errors are logged, not thrown. With a null or empty tenant only
        /// the empty-base check runs.
        /// </summary>
        private static void CleanupTenantCertificates(string tenantId)
        {
            try
            {
                var baseDir = DorlaTorProcess.GetProgramDataDirectory();
                if (!System.IO.Directory.Exists(baseDir))
                    return;

                // Delete device certificates from the current tenant certificate directory
                if (!string.IsNullOrEmpty(tenantId))
                {
                    var tenantCertDir = TenantDirectoryHelper.GetHashedTenantId(tenantId);
                    var fullTenantCertPath = System.IO.Path.Combine(baseDir, tenantCertDir);

                    if (System.IO.Directory.Exists(fullTenantCertPath))
                    {
                        System.IO.Directory.Delete(fullTenantCertPath, true);
                        Log.Info("Deleted certificate directory: " + fullTenantCertPath);
                    }
                }

                // Delete the base directory if it's now empty
                if (System.IO.Directory.GetDirectories(baseDir).Length == 0 &&
                    System.IO.Directory.GetFiles(baseDir).Length == 0)
                {
                    System.IO.Directory.Delete(baseDir);
                    Log.Info("Deleted empty base directory: " + baseDir);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to cleanup certificate directories during uninstall");
            }
        }

        #endregion Uninstall

        #region Tokens

        /// <inheritdoc/>
        public void LockTokensForUpdate()
        {
            // Must be paired with UnlockTokensForUpdate; releasing without a matching wait throws
            // SemaphoreFullException.
            _tokensUpdateLock.Wait();
        }

        /// <inheritdoc/>
        public void UnlockTokensForUpdate()
        {
            _tokensUpdateLock.Release();
        }

        /// <summary>
        /// Ensure that the access token is updated in case it expired
        /// </summary>
        public override void CheckAndRefreshTokensIfExpired()
        {
            // No-op when there is no session or its access token is still valid; otherwise the
            // refresh happens while the token semaphore is held, so concurrent callers wait and
            // then see the new session.
            LockTokensForUpdate();
            try
            {
                if (SdpSession?.HasAccessTokenExpired() ?? false)
                {
                    if (SdpSession.HasNoRefreshToken())
                    {
                        // An expired session without a refresh token cannot be renewed, so callers
                        // get an exception rather than a stale token.
                        throw new MissingRefreshTokenException("Access token expired and the session carries no refresh token");
                    }

                    var oldTcpToken = SdpSession.TcpToken;
                    var refreshedSession = WebApi.NewSmbWebApiClient(null).RefreshTokens(SdpSession, false);
                    if (refreshedSession != null)
                    {
                        // Handlers run before the assignment below, so SdpSession still returns
                        // the old session while they execute.
                        OnTokensRefreshed?.Invoke(this, SdpSession, refreshedSession);
                        _sessionTracker.RegisterSession(refreshedSession);
                    }

                    // Assigning through the property persists the new session; a null refresh
                    // result throws without raising the event or registering anything.
                    SdpSession = refreshedSession ?? throw new InvalidSdpSessionException("refreshedSession is null");
                    Log.Trace($"CheckAndRefreshTokensIfExpired - hasOldTcpToken={!string.IsNullOrEmpty(oldTcpToken)} -> hasNewTcpToken={!string.IsNullOrEmpty(refreshedSession.TcpToken)}");
                }
            }
            finally
            {
                // Released even when the refresh throws, so one failure does not block later
                // refreshes.
                UnlockTokensForUpdate();
            }
        }

        #endregion

        #region Certificates

        /// <summary>
        /// Callers take this snapshot before a public-IP probe and hand it to
        /// CacheAgentPublicIpForBiEvents to check that the VPN state did not move meanwhile.
        /// </summary>
        public VpnStatus BeginPublicIpProbe()
        {
            return PublicIpProbeSnapshot();
        }

        /// <summary>
        /// Reads the same live state as BeginPublicIpProbe and changes nothing.
        /// </summary>
        public VpnStatus PeekPublicIpProbeState()
        {
            return PublicIpProbeSnapshot();
        }

        private VpnStatus PublicIpProbeSnapshot()
        {
            VPNConnectionState connectionState;
            long connectionChanges;
            // Returns the route-free flag and fills the connection state and its change counter,
            // which together form the snapshot.
            var routeFree = _yarkonApiWrapper.TryGetConnectionState(out connectionState, out connectionChanges);
            return new VpnStatus(
                routeFree, connectionState, connectionChanges);
        }

        /// <summary>
        /// Accepts an IP only when it is a routable public IPv4 and the VPN state matches the
        /// snapshot taken before the probe.
        /// </summary>
        public void CacheAgentPublicIpForBiEvents(string ip, VpnStatus snapshot)
        {
            if (!GeoIpHelper.IsRoutablePublicIpv4(ip))
            {
                LogDroppedAgentPublicIp(ip);
                return;
            }

            VPNConnectionState connectionStateNow;
            long connectionChangesNow;
            var routeFreeNow =
                _yarkonApiWrapper.TryGetConnectionState(out connectionStateNow, out connectionChangesNow);
            // Drops the result if the snapshot was not connected, the route is not free now, or
            // the change count moved, e.g. snapshot count 7 against 8 now means a transition
            // happened during the probe.
            if (!snapshot.IsConnected() ||
                !routeFreeNow ||
                connectionChangesNow != snapshot.Timestamp())
            {
                LogDroppedAgentPublicIpProbe(snapshot, connectionStateNow, routeFreeNow, connectionChangesNow);
                return;
            }

            lock (_contextLock)
            {
                // Flag, reporter and persisted copy are updated together under the context lock so
                // RestorePersistedPublicIp never sees them half-set.
                _lastKnownPublicIpValidatedThisSession = true;
                _yarkonApiWrapper.SetPublicIp(ip);
                PersistLastKnownPublicIpUnsafe(ip);
            }
        }

        public void ClearCachedPublicIp()
        {
            lock (_contextLock)
            {
                // The reporter gets an empty string while disk gets null; the
                // validated-this-session flag is left as it was.
                _yarkonApiWrapper.SetPublicIp(string.Empty);
                PersistLastKnownPublicIpUnsafe(null);
            }
            Log.Info("Cleared the cached agent public IP");
        }

        /// <summary>
        /// Drops a persisted agent public IP that was stored without a validating version.
        /// </summary>
        internal void DiscardLegacyPublicIp()
        {
            lock (_contextLock)
            {
                var ctx = _context;
                if (ctx == null ||
                    string.IsNullOrWhiteSpace(ctx.LastKnownPublicIp) ||
                    !string.IsNullOrEmpty(ctx.LastKnownPublicIpValidatedByVersion))
                {
                    return;
                }

                Log.Info("Discarded the last known agent public IP - it predates the probe gate");
                PersistLastKnownPublicIpUnsafe(null);
            }
        }

        /// <summary>
        /// Restore the previously observed agent public IP into the reporter.
        /// </summary>
        internal void RestorePersistedPublicIp()
        {
            string restored = null;
            var hadCachedValue = false;
            lock (_contextLock)
            {
                var liveIp = _yarkonApiWrapper.GetPublicIp();
                // The live value is written to disk instead of overwriting the reporter with an
                // older persisted address.
                if (_lastKnownPublicIpValidatedThisSession && GeoIpHelper.IsUsablePublicIp(liveIp))
                {
                    PersistLastKnownPublicIpUnsafe(liveIp);
                    return;
                }

                var cached = _context?.LastKnownPublicIp;
                if (!string.IsNullOrWhiteSpace(cached))
                {
                    if (GeoIpHelper.IsUsablePublicIp(cached))
                    {
                        _yarkonApiWrapper.SetPublicIp(cached);
                        restored = cached;
                    }
                    else
                    {
                        hadCachedValue = true;
                    }
                }
            }

            // Logging happens after the lock is released; the trace line carries the address
            // itself, the info line does not.
            if (restored != null)
            {
                Log.Info("Restored the persisted agent public IP into the reporter");
                Log.Trace("Restored last known public IP from cache: " + restored);
            }
            else
            {
                Log.Info(hadCachedValue
                    ? "Persisted agent public IP not restored - not a usable address"
                    : "No persisted agent public IP available to restore into the reporter");
            }
        }

        /// <summary>
        /// Caller must hold _contextLock; every caller in this class does.
        /// </summary>
        private void PersistLastKnownPublicIpUnsafe(string ip)
        {
            var ctx = _context;
            if (ctx == null)
                return;

            // Skips the write only when the last save is known to have succeeded and the value is
            // unchanged.
            if (_identityPersistenceRequested && ctx.LastKnownPublicIp == ip)
            {
                Log.Trace("Agent public IP unchanged and already on disk - skipping the write");
                return;
            }

            ctx.LastKnownPublicIp = ip;
            // A stored IP is stamped with the current app version, which is what
            // DiscardLegacyPublicIp checks for; clearing the IP clears the stamp too.
            ctx.LastKnownPublicIpValidatedByVersion = ip == null ? null : Utils.GetCurrentAppVersion.ToString();
            _identityPersistenceRequested = SaveContextUnsafe(ctx);
            if (_identityPersistenceRequested)
            {
                Log.Info(ip == null
                    ? "Cleared the last known agent public IP on disk"
                    : "Persisted the agent public IP as the last known address");
            }
        }

        /// <summary>
        /// Returns false before Configure has created storage, so early writes only change memory.
        /// </summary>
        private bool SaveContextUnsafe(ServiceContextState ctx)
        {
            var storage = _storage;
            if (storage == null)
                return false;

            // Every save also records the most recent tenant from the identity store, when one is
            // known.
            var tenantId = _configurationManager.Identity.getRecentTenantId();
            if (!string.IsNullOrEmpty(tenantId))
            {
                ctx.OriginalTenantId = tenantId;
            }

            try
            {
                storage.Save(ctx);
                return true;
            }
            catch (Exception ex)
            {
                // Best effort cache only; a disk failure must not break the caller.
                Log.Warn(ex, "Failed to persist service context state");
                return false;
            }
        }

        /// <summary>
        /// An empty result or the unknown-geo sentinel is routine and logged at trace level; any
        /// other rejected address is logged at info.
        /// </summary>
        private static void LogDroppedAgentPublicIp(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip) ||
                ip == GeoIpHelper.UNKNOWN_GEOIP.Ip)
            {
                Log.Trace(
                    "Dropped agent public IP - the probe returned no address");
                return;
            }

            Log.Info(
                "Dropped agent public IP - the probe result is not a routable public IPv4 address");
        }

        private static void LogDroppedAgentPublicIpProbe(
            VpnStatus snapshot,
            VPNConnectionState connectionStateNow,
            bool routeFreeNow,
            long connectionChangesNow)
        {
            // Puts both observations side by side: connection state, route-free flag and change
            // counter at probe start and at completion.
            var detail = "VPN state at probe start " +
                         snapshot.ConnectionState() + " (route-free " + snapshot.IsConnected() + "), " +
                         "at completion " + connectionStateNow + " (route-free " + routeFreeNow + "), " +
                         "state changes " + snapshot.Timestamp() + " to " + connectionChangesNow;
            // A snapshot that was not connected is logged at trace level; a state that moved
            // during the probe is logged at info.
            if (!snapshot.IsConnected())
            {
                Log.Trace("Dropped agent public IP - the probe started with a tunnel up. " + detail);
            }
            else
            {
                Log.Info("Dropped agent public IP - the VPN state moved during the probe. " + detail);
            }
        }

        /// <summary>
        /// Regenerates only when no certificate is loaded or NotAfter has passed, otherwise loads
        /// from disk; tenantId is used only on the regeneration path, which needs a live SDP
        /// session.
        /// </summary>
        public override CertificateUpdateResult CheckAndGenerateCertificates(string tenantId)
        {
            lock (_clientCertificateRenewCheckSecondsLock)
            {
                if (NeedToRegenerateCertificates(GetNotAfter))
                {
                    Log.Info("regenerating certificates");
                    GenerateAndLoadDeviceCertificates(tenantId);
                    // A new certificate resets the check countdown from now.
                    AdjustRenewTimer();
                    return CertificateUpdateResult.Renewed;
                }
                else
                {
                    Certificates.LoadDeviceCertificates();
                    OnCertificatesRefreshed?.Invoke(this, EventArgs.Empty);
                    return CertificateUpdateResult.Loaded;
                }
            }
        }

        /// <summary>
        /// Loads the existing client certificate on disk into the device context, never generating one.
        /// </summary>
        public override CertificateUpdateResult CheckAndLoadCertificates(string tenantId)
        {
            // Loads first and then tests expiry, so listeners are notified even when the result is
            // NoCertificates, meaning missing or already expired.
            lock (_clientCertificateRenewCheckSecondsLock)
            {
                Certificates.LoadDeviceCertificates();
                OnCertificatesRefreshed?.Invoke(this, EventArgs.Empty);
                if (NeedToRegenerateCertificates(cert => cert.NotAfter))
                {
                    return CertificateUpdateResult.NoCertificates;
                }
                else
                {
                    return CertificateUpdateResult.Loaded;
                }
            }
        }

        /// <summary>
        /// Rotates the device certificate and loads the new pair.
        /// Falls back to (re-)registration only when there is nothing to rotate: no certificate exists,
        /// or no device id is known and the certificate has expired.
        /// </summary>
        private void RotateAndLoadCertificates(string tenantId, bool tenantFromPersistedState)
        {
            // With no certificate on disk there is nothing to sign a rotation with, so a full
            // registration runs instead.
            if (!Certificates.CertificateExists())
            {
                GenerateAndLoadDeviceCertificates(tenantId);
                return;
            }

            var oldDeviceId = ResolveCurrentDeviceId(tenantId);
            if (string.IsNullOrEmpty(oldDeviceId))
            {
                ReportMissingDeviceIdForRotation(tenantId);

                // Without a device id the certificate is left alone until it fully expires;
                // registration then needs a session for its access token.
                if (NeedToRegenerateCertificates(cert => cert.NotAfter) && SdpSession != null)
                {
                    Log.Info("Re-registering the device: the client certificate expired and no device id is known");
                    GenerateAndLoadDeviceCertificates(tenantId);
                }
                return;
            }

            // A resolved device id re-enables the one-time error report for a later loss.
            _missingDeviceIdReported = false;

            var subjectOptions = CertificateSubjectOptions.Create(tenantId, InstallationId, CountryCode, TimeZone);

            if (tenantFromPersistedState)
            {
                _context.TenantId = tenantId;
            }

            // The rotation returns its result and a device id; identity is synced even when no new
            // certificate was produced.
            var result = Certificates.RotateCertificate(subjectOptions, oldDeviceId, out var deviceId);
            SyncDeviceIdentity(deviceId, shouldReportError: true);
            if (result != CertificateUpdateResult.Renewed)
            {
                Log.Warn($"Certificate rotation did not produce a new certificate ({result})");
                return;
            }

            // Listeners are notified only for an actual renewal.
            OnCertificatesRefreshed?.Invoke(this, EventArgs.Empty);
        }

        private void ReportMissingDeviceIdForRotation(string tenantId)
        {
            // Reports once per loss of the device id: an error plus an event the first time, trace
            // lines afterwards.
            if (_missingDeviceIdReported)
            {
                Log.Trace("Skipping certificate rotation: no device id available for the renew signature");
                return;
            }
            _missingDeviceIdReported = true;

            Log.Error("Skipping certificate rotation: no device id available for the renew signature");
            var evt = ReportingEvent.BuildEvent(string.Empty, "sdp|device_id|missing_for_rotation")
                .WithContextParam("tenant_id", tenantId);
            _yarkonApiWrapper.ReportEvent(evt);
        }

        /// <summary>
        /// Resolves the tenant the service is currently operating under.
        /// </summary>
        /// <param name="tenantFromPersistedState">True when the tenant was taken from the service's own persisted context rather than the agent's user config.</param>
        private string ResolveTenantForCertificateRotation(out bool tenantFromPersistedState)
        {
            tenantFromPersistedState = true;
            if (!string.IsNullOrWhiteSpace(_context?.TenantId))
            {
                return _context.TenantId;
            }

            tenantFromPersistedState = false;
            var userConfig = _userConfigManager.UserConfig;
            if (!string.IsNullOrWhiteSpace(userConfig?.TenantId))
            {
                return userConfig.TenantId;
            }

            return OriginalTenantId;
        }

        private void ReportMissingTenantForRotation()
        {
            // Warns once, then trace-logs until OnCertificatesExpirationCheck resolves a tenant
            // and clears the flag.
            if (_missingTenantIdReported)
            {
                Log.Trace("Skipping certificate rotation: no tenant id available");
                return;
            }
            _missingTenantIdReported = true;

            Log.Warn("Skipping certificate rotation: no tenant id available");
        }

        /// <summary>
        /// Resolves the device id to sign the rotation renew with. Falls back to the user config only when it
        /// belongs to the current tenant, so one tenant's device id is never sent in another tenant's renew.
        /// </summary>
        private string ResolveCurrentDeviceId(string tenantId)
        {
            if (!string.IsNullOrEmpty(_context?.DeviceId) && TenantsMatch(OriginalTenantId, tenantId))
            {
                return _context.DeviceId;
            }

            var userConfig = _userConfigManager.UserConfig;
            if (!string.IsNullOrEmpty(userConfig?.DeviceId) &&
                TenantsMatch(userConfig.TenantId, tenantId))
            {
                return userConfig.DeviceId;
            }

            return null;
        }

        /// <summary>
        /// An empty left side matches anything, and comparison ignores case, e.g. (null, "abc") and
        /// ("ABC", "abc") match while ("x", "abc") does not.
        /// </summary>
        private static bool TenantsMatch(string left, string right) =>
            string.IsNullOrEmpty(left) ||
            string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

        private void GenerateAndLoadDeviceCertificates(string tenantId)
        {
            // Tokens are refreshed first because generation signs with SdpSession.AccessToken; a
            // refresh failure throws before any tenant state is written.
            CheckAndRefreshTokensIfExpired();

            var subjectOptions = CertificateSubjectOptions.Create(tenantId, InstallationId, CountryCode, TimeZone);

            // The tenant is recorded in the context and the identity store before generation, so
            // it stays set even if generation throws.
            _context.TenantId = tenantId;

            Log.Info("phase[2/3 of identity] - setting tenant id - device registration: " + tenantId);
            _configurationManager.Identity.setTenantId(tenantId);

            var deviceId = Certificates.GenerateAndLoadCertificates(
                subjectOptions, SdpSession.AccessToken, _yarkonApiWrapper.ReportEvent, null, false);

            SyncDeviceIdentity(deviceId, shouldReportError: true);
            OnCertificatesRefreshed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Registration with a tenant token and activation data instead of the session's access
        /// token, so no token refresh is needed.
        /// </summary>
        public void GenerateAndLoadDeviceTenantCertificates(
            string tenantId,
            string tenantToken,
            ActivationData activationData)
        {
            var subjectOptions = CertificateSubjectOptions.Create(tenantId, InstallationId, CountryCode, TimeZone);

            _context.TenantId = tenantId;

            Log.Info("phase[2/3 of identity] - setting tenant id - tenant registration: " + tenantId);
            _configurationManager.Identity.setTenantId(tenantId);

            var deviceId = Certificates.GenerateAndLoadCertificates(
                subjectOptions, tenantToken, _yarkonApiWrapper.ReportEvent, activationData, true);

            // Id mismatches are not reported here, since a fresh tenant registration can
            // legitimately produce a different id.
            SyncDeviceIdentity(deviceId, shouldReportError: false);
            OnCertificatesRefreshed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Persists the server-confirmed device id, keeps InstallationId in sync, and refreshes the device identity
        /// reporters not backed by _context.
        /// </summary>
        private void SyncDeviceIdentity(string deviceId, bool shouldReportError = true, [CallerMemberName] string caller = null)
        {
            // Runs before the context is overwritten so the comparison sees the previous ids.
            if (shouldReportError)
                ReportDeviceErrors(deviceId);

            string currentDeviceId;
            lock (_contextLock)
            {
                _context.InstallationId = InstallationId;

                // An empty id never overwrites a known one; the method only logs.
                if (!string.IsNullOrEmpty(deviceId))
                {
                    _context.DeviceId = deviceId;
                }
                else if (!string.IsNullOrEmpty(_context.DeviceId))
                {
                    Log.Warn(caller + " returned an empty device id - keeping the known one");
                }
                else
                {
                    Log.Error(caller + " returned an empty device id and none is known - the device is unidentified");
                }

                currentDeviceId = _context.DeviceId;
                SaveContextUnsafe(_context);
            }

            // Published outside the lock; both receive the id actually kept, not necessarily the
            // one passed in.
            NLog.GlobalDiagnosticsContext.Set("DeviceId", currentDeviceId);
            WebApi.DeviceId = currentDeviceId;
        }

        private void ReportDeviceErrors(string deviceId)
        {
            // Emits an event only when both the old and new ids are non-empty and differ; the
            // first assignment is not an inconsistency.
            if (_context.DeviceId != deviceId && !string.IsNullOrEmpty(deviceId) && !string.IsNullOrEmpty(_context.DeviceId))
            {
                Log.Info("DeviceId is not the same prev: " + _context.DeviceId + " current: " + deviceId);

                var evt = ReportingEvent.BuildEvent(string.Empty, "sdp|device_id|inconsistent")
                    .WithContextParam("prev_deviceId", _context.DeviceId)
                    .WithContextParam("new_deviceId", deviceId);
                _yarkonApiWrapper.ReportEvent(evt);
            }
            // The same check for the installation id held in the context against the live
            // property.
            if (_context.InstallationId != InstallationId && !string.IsNullOrEmpty(InstallationId) && !string.IsNullOrEmpty(_context.InstallationId))
            {
                Log.Info("InstallationId is not the same prev: " + _context.InstallationId + " current: " + InstallationId);

                var evt = ReportingEvent.BuildEvent(string.Empty, "sdp|installation_id|inconsistent")
                    .WithContextParam("prev_installationId", _context.InstallationId)
                    .WithContextParam("new_installationId", InstallationId);
                _yarkonApiWrapper.ReportEvent(evt);
            }
        }

        /// <summary>
        /// Timer callback, also callable directly; it takes the certificate lock, so it never
        /// overlaps certificate loading or generation.
        /// </summary>
        public void OnCertificatesExpirationCheck(object state)
        {
            lock (_clientCertificateRenewCheckSecondsLock)
            {
                try
                {
                    var tenantId = ResolveTenantForCertificateRotation(out var tenantFromPersistedState);
                    if (string.IsNullOrWhiteSpace(tenantId))
                    {
                        ReportMissingTenantForRotation();
                        return;
                    }

                    _missingTenantIdReported = false;

                    // Rotation starts at the validity midpoint rather than at expiry, or
                    // immediately when the troubleshooting switch requests it.
                    if (NeedToRegenerateCertificates(GetCertificateMidpoint) ||
                        DorlaTor.Core.Troubleshooting.ClientCertRenewOnNextTimerCheck())
                    {
                        RotateAndLoadCertificates(tenantId, tenantFromPersistedState);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unexpected exception during device certificates expiration check");
                }
                finally
                {
                    // The one-shot timer is re-armed whatever happened above, including an early
                    // return or an exception.
                    AdjustRenewTimer();
                }
            }
        }

        /// <summary>
        /// Null interval means 900 seconds, which the troubleshooting hook may override; a negative
        /// result disables the timer, e.g. -1 gives an infinite due time.
        /// </summary>
        private void AdjustRenewTimer()
        {
            var sleepSeconds = DorlaTor.Core.Troubleshooting.ClientCertRenewCheckSeconds(
                ClientCertificateRenewCheckSeconds ?? DefaultRenewCheckSeconds);
            var certCheckTimeSpan = (
                sleepSeconds >= 0 ?
                    TimeSpan.FromSeconds(sleepSeconds) :
                    Timeout.InfiniteTimeSpan
                );
            RescheduleCertificateCheck(certCheckTimeSpan);
        }

        /// <summary>
        /// Infinite period keeps the timer one-shot; a later AdjustRenewTimer call replaces this
        /// schedule.
        /// </summary>
        public void RescheduleCertificateCheck(TimeSpan timeSpan)
        {
            _certExpirationCheckTimer.Change(
                timeSpan,
                Timeout.InfiniteTimeSpan
            );
        }


        /// <summary>
        /// Examines only the first client certificate; a missing Certificates object or certificate
        /// counts as needing regeneration.
        /// </summary>
        private bool NeedToRegenerateCertificates(Func<X509Certificate2, DateTime> dateAccessor, [CallerMemberName] string caller = null)
        {
            var cert = Certificates?.ClientCertificates?[0];
            // If not existing -> create new cert
            if (cert == null)
                return true;

            var rotationDate = dateAccessor(cert);
            Log.Info($"CertificatesExpirationCheck: regenerate at {rotationDate}, notBefore {cert.NotBefore}, notAfter {cert.NotAfter}. Caller: {caller}");
            // NotBefore and NotAfter are local times, matching DateTime.Now in this comparison.
            return rotationDate <= DateTime.Now;
        }

        internal static DateTime GetNotAfter(X509Certificate2 cert)
        {
            return cert.NotAfter;
        }

        /// <summary>
        /// The average of the two tick counts, e.g. a certificate valid for 30 days reaches its
        /// midpoint after 15.
        /// </summary>
        internal static DateTime GetCertificateMidpoint(X509Certificate2 cert)
        {
            return new DateTime((cert.NotBefore.Ticks + cert.NotAfter.Ticks) / 2L);
        }

        #endregion

        #region Misc

        /// <summary>
        /// Null or empty falls back to the default app-data directory; LogoutFromServiceDirectory
        /// passes the service's own directory.
        /// </summary>
        private static IStorage<ServiceContextState> InitializeStorage(string appDataPath = null)
        {
            string actualPath;

            if (appDataPath.IsNullOrEmpty())
            {
                actualPath = DorlaTorProcess.GetAppDataDirectory();
            }
            else
            {
                actualPath = appDataPath;
            }

            Log.Info("InitializeStorage: Using \"" + actualPath + "\" as storage location");
            return FileStorage<ServiceContextState>.ForDirectory(actualPath);
        }

        /// <summary>
        /// Builds a unique local user email for SWG SPNEGO login.
        /// Must be unique per Windows user + machine + SWG user tenant.
        /// Format: &lt;username&gt;.&lt;computername&gt;@&lt;tenantid&gt;.local
        /// </summary>
        public string BuildLocalUserEmail(string swgUserTenantId)
        {
            Log.Info("Building local user email");

            var username = string.IsNullOrWhiteSpace(UserName) ? "localuser" : UserName.Replace(' ', '_');

            try
            {
                var computerName = System.Environment.MachineName;
                // A blank machine name drops the dot segment entirely instead of leaving an empty
                // one.
                var machinePrefix = string.IsNullOrWhiteSpace(computerName) ? "" : $".{computerName}";

                return $"{username}{machinePrefix}@{swgUserTenantId}.local";
            }
            catch (Exception ex)
            {
                // If the machine name cannot be read, the address is built without it.
                Log.Warn(ex, "Failed to get machine name");
                return username + "@" + swgUserTenantId + ".local";
            }
        }

        public ServiceContextState GetServiceContextState()
        {
            // Reads the service directory fresh on each call instead of using this instance's
            // storage or _context.
            var state = FileStorage<ServiceContextState>.ForDirectory(DorlaTorProcess.GetSvcAppDataDirectory()).Load();
            if (state == null)
            {
                Log.Warn("Service context state is null");
            }
            return state;
        }
        #endregion

        #region Session Listeners
        /// <summary>
        /// Session start needs no context work, so both start hooks return an already completed
        /// task.
        /// </summary>
        Task ISessionListener.OnSessionStarting(SettingsStore session)
        {
            return Task.CompletedTask;
        }

        Task ISessionListener.OnSessionStarted(SettingsStore session)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Ending a session drops tenant and the protected session but keeps identity and the
        /// public-IP cache; the field is cleared directly, since the property setter would persist
        /// it.
        /// </summary>
        void ISessionListener.OnSessionEnded(SettingsStore session)
        {
            // Clear the session-bound state; device identity and the last known public IP are kept.
            _sdpSession = null;

            lock (_contextLock)
            {
                // Only these five fields are carried over; OriginalTenantId is restamped by
                // SaveContextUnsafe when the identity store still knows a tenant.
                var newContext = new ServiceContextState
                {
                    SessionUserSid = _context.SessionUserSid,
                    DeviceId = _context.DeviceId,
                    InstallationId = _context.InstallationId,
                    LastKnownPublicIp = _context.LastKnownPublicIp,
                    LastKnownPublicIpValidatedByVersion = _context.LastKnownPublicIpValidatedByVersion
                };

                _context = newContext;

                // Do not wipe the device id: ending a session must not unregister the device.
                if (!string.IsNullOrEmpty(newContext.DeviceId))
                {
                    WebApi.DeviceId = newContext.DeviceId;
                }

                // The save result decides whether the next unchanged public-IP write can be
                // skipped.
                _identityPersistenceRequested = SaveContextUnsafe(newContext);
            }
        }

        #endregion

        /// <summary>
        /// Handlers receive the session being replaced and its refreshed successor.
        /// </summary>
        public delegate void SdpSessionRefreshedHandler(object sender, Session oldSdpSession, Session newSdpSession);
    }
}
