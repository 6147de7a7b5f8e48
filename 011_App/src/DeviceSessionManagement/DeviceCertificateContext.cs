/*
 * Holds a device's session and client certificates, saves session state to file storage, and
 * renews the certificates on a one-shot timer. Initialize must run before anything that touches
 * Certificates, storage or state: it creates the certificate store and loads saved state, then
 * restores the protected session from disk unless the UI passes one in.
 * CheckAndGenerateCertificates regenerates when the client certificate is missing or past NotAfter
 * and otherwise loads the existing certificates. The timer callback regenerates once half the
 * validity period has passed, then re-arms itself. syncRoot serializes certificate work and
 * interval changes, a separate semaphore serializes token refreshes, and the end of a session
 * wipes the stored state.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Storage;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Service;
using TimeZoneConverter;
namespace DeviceSessionManagement;

public class DeviceCertificateContext: DeviceContext, ISessionEvents
{
    /// <summary>
    /// Raised with the old session and the refreshed one before SdpSession is replaced, so handlers
    /// still see the old value through the property.
    /// </summary>
    public delegate void SessionRefreshedHandler(object sender, Session oldSdpSession, Session newSdpSession);

    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    private ClientHost clientHost;

    /// <summary>
    /// Each scheduling call sets a single due time with an infinite period, so the timer fires once
    /// and the callback has to re-arm it.
    /// </summary>
    private readonly Timer certificatesExpirationTimer;

    private readonly object syncRoot;

    /// <summary>
    /// The count is one and the semaphore is not reentrant, so a thread that already holds it
    /// through AcquireSessionLock must not call CheckAndRefreshTokensIfExpired or regenerate
    /// certificates, or it blocks itself.
    /// </summary>
    private readonly SemaphoreSlim sessionSemaphore;

    /// <summary>
    /// Null means the 3600-second default is used, and a negative value leaves the timer disarmed.
    /// </summary>
    private int? certificateRenewCheckSeconds;

    private ServiceContextState state;

    private IStorage<ServiceContextState> storage;

    private Session sdpSession;

    private string installationId;

    public event SessionRefreshedHandler SessionRefreshed;

    public bool IsLoggedIn  { get; set; }

    public bool IsConnected  { get; set; }

    public bool? IsTrustedNetwork  { get; set; }

    public SessionSecretPair SessionSecrets  { get; set; }

    public bool IsSwgEnabled  { get; set; }

    public override Session SdpSession
    {
        get
        {
            return sdpSession;
        }

        set
        {
            // Once state is loaded, null must not be assigned, because value.ToString() would
            // throw. The refresh path throws before it ever assigns null.
            sdpSession = value;
            ServiceContextState serviceContextState = state;
            if (serviceContextState != null)
            {
                // The session is stored only in protected form, and Initialize unprotects and
                // parses it back.
                serviceContextState.ProtectedSdpSession = StringProtection.Protect(value.ToString());
                storage.Save(serviceContextState);
            }
        }
    }

    public bool IsSessionRestored  { get; set; }

    public UserState UserState  { get; set; }

    public string UserName  { get; set; }

    [DllImport("SysIdUtils.dll", EntryPoint = "GenerateInstallationId", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.BStr)]
    private static extern string GenerateInstallationId();

    public string InstallationId
    {
        get
        {
            // The native call runs on first access and its result is cached. A null result is not
            // cached, so the next access calls it again.
            return installationId ?? (installationId = GenerateInstallationId());
        }
    }

    /// <summary>
    /// Reads the loaded state, so it throws before Initialize has run.
    /// </summary>
    public string DeviceId => state.DeviceId;

    public string TenantId => state.TenantId;

    public string GatewayName  { get; set; }

    public string GatewayId  { get; set; }

    public string CountryCode
    {
        get
        {
            string text = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            // A fixed code is used when the current region gives no two-letter name.
            if (string.IsNullOrEmpty(text))
            {
                text = "IV";
            }
            return text;
        }
    }

    /// <summary>
    /// Maps the local Windows zone id to an IANA name, using the "001" territory for the lookup.
    /// </summary>
    public string TimeZone => TZConvert.WindowsToIana(TimeZoneInfo.Local.Id, "001");

    internal SessionEventArgs CurrentSession  { get; set; }

    public int? CertificateRenewCheckSeconds
    {
        get
        {
            return certificateRenewCheckSeconds;
        }

        set
        {
            lock (syncRoot)
            {
                // Changing from one negative value to another keeps the check disabled, so nothing
                // is rescheduled. If either side is null, the comparison is false.
                if (value < 0 && certificateRenewCheckSeconds < 0)
                {
                    return;
                }
                if (value != certificateRenewCheckSeconds)
                {
                    int? num = certificateRenewCheckSeconds;
                    certificateRenewCheckSeconds = value;
                    // Rescheduling restarts the countdown from now with the new interval instead
                    // of waiting for the old due time.
                    ScheduleCertificatesExpirationCheck();
                    NLog.Logger logger = Log;
                    int? num2 = num;
                    int? num3 = certificateRenewCheckSeconds;
                    logger.Debug("CertificatesExpirationCheck: interval changed "
                        + (num2 ?? 3600) + " -> " + (num3 ?? 3600) + ". Rescheduling the check.");
                }
            }
        }
    }

    public DeviceCertificateContext(ClientHost clientHost)
    {
        syncRoot = new object();
        sessionSemaphore = new SemaphoreSlim(1, 1);
        IsSessionRestored = true;
        this.clientHost = clientHost;
        // A due time and period of -1 create the timer disarmed. Only
        // ScheduleCertificatesExpirationCheck arms it.
        certificatesExpirationTimer = new Timer(OnCertificatesExpirationCheck, null, -1, -1);
        string text = DorlaTor.Core.Utils.GetCurrentAppVersion.ToString();
        string productName = DorlaTorProcess.ProductName;
        AppName = productName;
        AppVersion = "win_" + text;
    }

    public void SetPublicIp(string publicIp)
    {
        clientHost.PublicIp = publicIp;
    }

    public void Initialize(string svcAppDataDirectory, Session sessionFromUi)
    {
        Certificates = new SdpCertificates(DorlaTorProcess.GetAppDataDirectory(svcAppDataDirectory));
        storage = InitializeStorage();
        state = storage.Load();
        if (sessionFromUi != null)
        {
            // Goes through the setter so the UI session is saved right away.
            SdpSession = sessionFromUi;
            IsSessionRestored = false;
        }
        else if (!string.IsNullOrWhiteSpace(state.ProtectedSdpSession))
        {
            string session = StringProtection.Unprotect(state.ProtectedSdpSession);
            // Assigns the field directly, because the setter would only save back the value that
            // was just read.
            sdpSession = Session.Parse(session);
            IsSessionRestored = true;
        }
    }

    public void StopCertificatesCheck()
    {
        lock (syncRoot)
        {
            // Holding syncRoot means this waits for a check that is already running before
            // disarming the timer and clearing the certificate folder.
            certificatesExpirationTimer.Change(-1, -1);
            Certificates.CleanCertFolder();
        }
    }

    public bool Logout()
    {
        return LogoutWithState(state);
    }

    /// <summary>
    /// Static, so it can log out using the state saved in the service data directory without an
    /// instance.
    /// </summary>
    public static bool LogoutStoredSession()
    {
        return LogoutWithState(InitializeStorage(DorlaTorProcess.GetSvcAppDataDirectory()).Load());
    }

    /// <summary>
    /// Returns true when there is nothing to log out, meaning the session, device id or tenant id
    /// is missing. Otherwise it refreshes an expired access token before the logout call.
    /// </summary>
    private static bool LogoutWithState(ServiceContextState serviceContextState)
    {
        if (serviceContextState?.ProtectedSdpSession == null || serviceContextState?.DeviceId == null || serviceContextState?.TenantId == null)
        {
            return true;
        }
        Session obj = Session.Parse(StringProtection.Unprotect(serviceContextState.ProtectedSdpSession));
        SmbWebApiClient smbWebApiClient = WebApi.NewSmbWebApiClient();
        if (obj.HasAccessTokenExpired())
        {
            obj = smbWebApiClient.RefreshTokens(obj);
        }
        return smbWebApiClient.Logout(new SmbWebApiAuth(obj.AccessToken, serviceContextState.TenantId, deviceId: serviceContextState.DeviceId));
    }

    public void AcquireSessionLock()
    {
        sessionSemaphore.Wait();
    }

    public void ReleaseSessionLock()
    {
        sessionSemaphore.Release();
    }

    public override void CheckAndRefreshTokensIfExpired()
    {
        AcquireSessionLock();
        try
        {
            // Does nothing when there is no session or its access token is still valid.
            if (SdpSession?.HasAccessTokenExpired() == true)
            {
                Session session = WebApi.NewSmbWebApiClient().RefreshTokens(SdpSession);
                if (session != null)
                {
                    this.SessionRefreshed?.Invoke(this, SdpSession, session);
                }
                // A null refresh result throws and leaves the current session unchanged, and the
                // finally block still releases the semaphore.
                SdpSession = session ?? throw new InvalidSdpSessionException("refreshedSession is null");
                Log.Trace("CheckAndRefreshTokensIfExpired - TcpToken refreshed");
            }
        }
        finally
        {
            ReleaseSessionLock();
        }
    }

    public override void CheckAndGenerateCertificates(string tenantId)
    {
        lock (syncRoot)
        {
            // This path waits until NotAfter, while the timer renews earlier, at the midpoint.
            if (ShouldRegenerateCertificates(certificate => certificate.NotAfter))
            {
                RegenerateCertificates(tenantId);
                // Only regeneration arms the timer here. The load path leaves the schedule as it
                // is.
                ScheduleCertificatesExpirationCheck();
                return;
            }
            Certificates.LoadDeviceCertificates();
        }
    }

    private void RegenerateCertificates(string tenantId)
    {
        // Refreshes first so the access token passed to generation is current. This takes the
        // session semaphore while syncRoot is held.
        CheckAndRefreshTokensIfExpired();
        CertificateSubjectOptions certificateSubjectOptions = CertificateSubjectOptions.Create(tenantId, InstallationId, CountryCode, TimeZone);
        state.TenantId = tenantId;
        string text = Certificates.GenerateAndLoadCertificates(certificateSubjectOptions, SdpSession.AccessToken, clientHost.E5IrKIwwHlj);
        // A mismatch is reported only when the old and new ids are both non-empty and differ, so
        // the first assignment is not reported.
        if (state.DeviceId != text && !string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(state.DeviceId))
        {
            Log.Info("DeviceId is not the same prev: " + state.DeviceId + " current: " + text);
            clientHost.E5IrKIwwHlj(ReportingEvent.BuildEvent(string.Empty, "sdp|device_id|inconsistent").WithContextParam("prev_deviceId", state.DeviceId).WithContextParam("new_deviceId", text));
        }
        if (state.InstallationId != InstallationId && !string.IsNullOrEmpty(InstallationId) && !string.IsNullOrEmpty(state.InstallationId))
        {
            Log.Info("InstallationId is not the same prev: " + state.InstallationId + " current: " + InstallationId);
            clientHost.E5IrKIwwHlj(ReportingEvent.BuildEvent(string.Empty, "sdp|installation_id|inconsistent").WithContextParam("prev_installationId", state.InstallationId).WithContextParam("new_installationId", InstallationId));
        }
        state.InstallationId = InstallationId;
        state.DeviceId = text;
        BasicLogger.LoggerDetails.DeviceId = state.DeviceId;
        clientHost.DeviceId = state.DeviceId;
        WebApi.DeviceId = state.DeviceId;
        // Saves the tenant, installation id and device id together, after generation has
        // succeeded.
        storage.Save(state);
    }

    private void OnCertificatesExpirationCheck(object state)
    {
        lock (syncRoot)
        {
            try
            {
                string tenantId = this.state?.TenantId;
                // With no tenant, certificates were never generated, so the check is skipped; the
                // finally block still re-arms the timer.
                if (string.IsNullOrWhiteSpace(tenantId))
                {
                    return;
                }
                // Renews at the midpoint of validity. For example, a certificate valid from day 0
                // to day 30 renews on the first check at or after day 15. Troubleshooting can also
                // force a renewal.
                if (ShouldRegenerateCertificates(certificate => new DateTime((certificate.NotBefore.Ticks + certificate.NotAfter.Ticks) / 2)) || Troubleshooting.ClientCertRenewOnNextTimerCheck())
                {
                    RegenerateCertificates(tenantId);
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed so the timer is always re-armed by the finally
                // block.
                Log.Error(e, "Unexpected exception during device certificates expiration check");
            }
            finally
            {
                ScheduleCertificatesExpirationCheck();
            }
        }
    }

    private void ScheduleCertificatesExpirationCheck()
    {
        // Troubleshooting may override the interval. A negative result gives an infinite due time,
        // which leaves the timer disarmed.
        int num = Troubleshooting.ClientCertRenewCheckSeconds(CertificateRenewCheckSeconds ?? 3600);
        TimeSpan dueTime = ((num < 0) ? Timeout.InfiniteTimeSpan : TimeSpan.FromSeconds(num));
        certificatesExpirationTimer.Change(dueTime, Timeout.InfiniteTimeSpan);
    }

    private bool ShouldRegenerateCertificates(Func<X509Certificate2, DateTime> regenerateAt, [CallerMemberName] string caller = null)
    {
        // Only the first client certificate is checked. Missing certificates, or a missing store,
        // count as needing regeneration.
        X509Certificate2 x509Certificate = Certificates?.ClientCertificates?[0];
        if (x509Certificate == null)
        {
            return true;
        }
        DateTime dateTime = regenerateAt(x509Certificate);
        Log.Info($"CertificatesExpirationCheck: regenerate at {dateTime}, notBefore {x509Certificate.NotBefore}, notAfter {x509Certificate.NotAfter}. Caller: {caller}");
        // NotBefore and NotAfter are in local time, so the result is compared with DateTime.Now
        // rather than UTC.
        return dateTime <= DateTime.Now;
    }

    private static IStorage<ServiceContextState> InitializeStorage(string directory = null)
    {
        // A null or empty directory falls back to the default application data directory.
        string directoryPath = (string.IsNullOrEmpty(directory) ? DorlaTorProcess.GetAppDataDirectory() : directory);
        Log.Info("InitializeStorage: Using \"" + directoryPath + "\" as storage location");
        return FileStorage<ServiceContextState>.ForDirectory(directoryPath);
    }

    void ISessionEvents.OnSessionStarting(SessionEventArgs context)
    {
    }

    void ISessionEvents.OnSessionStarted(SessionEventArgs context)
    {
    }

    void ISessionEvents.OnSessionEnded(SessionEventArgs context)
    {
        sdpSession = null;
        // Replacing the state with an empty one and saving it means LogoutStoredSession afterwards
        // finds nothing and returns true, and DeviceId and TenantId then read null.
        state = new ServiceContextState();
        storage.Save(state);
    }
}
