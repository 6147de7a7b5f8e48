/*
 * Tracks device posture compliance. Policy payloads are stored in the configuration manager, and a
 * check runs through the remote command channel when something triggers it. The library's
 * asynchronous result becomes a DpcNotice, which goes to listeners and to an awaitable cache. Runs
 * can be triggered by policy-change subscriptions, session unlock, the login and pre-login calls,
 * or direct EnableBundleAsync calls, and a one-slot semaphore lets only one run execute at a time.
 * Results arrive through the event router's OnResult into HandleTotalDpcResult, which publishes a
 * state. UpdateState, under _cacheLock, records the latest state, the check timestamp and a
 * retained verdict, disconnects the channel on NonCompliant or Disabled, and wipes both policy
 * sources on NonCompliant.
 */
using AsyncValueCells;
using ConfigManagerApi.Constants;
using DeviceState;
using Diagnostics.Writers;
using DpcEventRouting;
using DpcEvents;
using DpcModels;
using DpcNotices;
using DpcReporting;
using DpcResults;
using DpcStatus;
using NLog;
using Newtonsoft.Json;
using PlapActivity;
using RemoteCommands;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Osquery;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service.DPCService.consts;
using DorlaTor.Agent.Analytics;
using SdpBundles;
using Sessions.Monitoring;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using ConfigurationManager = DorlaTor.Core.Configuration.ConfigurationManager;

namespace DpcCompliance
{
  public class DpcComplianceService : ISdpBundleControl
  {
    /// <summary>
    /// Whether this key is in the global config's FeatureFlags decides if ActiveSource reads the
    /// SDPV2 or the SDPV1 policy source.
    /// </summary>
    private const string DpcOverSdpV2FlagKey = "ffKey.agent.dpc.sdpv2";
    /// <summary>
    /// A non-forced run within this many minutes of the last Compliant or NonCompliant verdict
    /// re-sends the last state instead of checking again. For example, with a verdict at 10:00 UTC,
    /// a run at 10:04 is throttled (4 &lt; 5), while a run at 10:05 proceeds (5 is not &lt; 5).
    /// </summary>
    private const int CheckThrottleMinutes = 5;

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly YarkonEventReporter _yarkonReporter;
    private readonly IRemoteCommandChannel _dpcManager;
    private readonly IDeviceContextState _serviceContext;
    private readonly IDpcEventReporter _healthMonitor;
    private readonly ConfigurationManager _configurationManager;
    private readonly ISessionMonitor _sessionChangeNotifier;
    private readonly IPlapActivityNotifier _plapActivityProvider;
    private readonly DpcEventRouter _eventRouter;
    private readonly GlobalConfigManager _globalConfigManager;
    /// <summary>
    /// Volatile because the flag callback writes it while run paths read it without taking
    /// _cacheLock.
    /// </summary>
    private volatile bool _dpcOverSdpV2Enabled;
    private readonly object _cacheLock;
    /// <summary>
    /// Cleared at the start of every run and set by NotifyCompliance; FetchBundleAsync reads from
    /// it.
    /// </summary>
    private readonly AwaitableValue<DpcNotice> _stateCache;
    /// <summary>
    /// Initial and maximum count of 1, so DoRunBundleLocked never executes concurrently.
    /// </summary>
    private readonly SemaphoreSlim _updateBundleSemaphore;
    /// <summary>
    /// Never null: set in the constructor and replaced only by UpdateState under _cacheLock.
    /// </summary>
    private DpcNotice _lastState;
    /// <summary>
    /// Set only when a Compliant or NonCompliant state is recorded, and reset to null by
    /// PrepareBundle so the next non-forced run is not throttled by time.
    /// </summary>
    private DateTime? _lastCheckTimestamp;
    /// <summary>
    /// The retained verdict is the last Compliant or NonCompliant outcome, which GetBundleInfo
    /// reports in preference to _lastState. Clearing it resets status and cause but leaves this
    /// timestamp.
    /// </summary>
    private DateTime? _retainedVerdictTimestamp;
    private DPCComplianceStatus? _retainedVerdictStatus;
    private string _retainedVerdictFailureCause;
    /// <summary>
    /// While true, ShouldThrottle always returns true, so only forced runs perform a check.
    /// </summary>
    private volatile bool _sessionLocked;
    /// <summary>
    /// Set and cleared by the activity notifier; while true, results are ignored and runs publish
    /// Pending.
    /// </summary>
    private volatile bool _isPaused;
    /// <summary>
    /// Multicast delegate that is changed only through the compare-exchange loops below.
    /// </summary>
    private Action<DpcNotice> _onResult;

    public void AddBundleListener(Action<DpcNotice> handler)
    {
      // Lock-free add: combine onto a snapshot and swap only if the field still holds that
      // snapshot. If another thread changed the field, CompareExchange returns the newer value and
      // the loop retries on it. Adding the same handler twice makes it run twice.
      Action<DpcNotice> current = _onResult;
      Action<DpcNotice> previous;
      do
      {
        previous = current;
        var combined = (Action<DpcNotice>)Delegate.Combine(previous, handler);
        current = Interlocked.CompareExchange(ref _onResult, combined, previous);
      } while (current != previous);
    }

    public void RemoveBundleListener(Action<DpcNotice> handler)
    {
      // Same retry pattern as AddBundleListener. Delegate.Remove drops the last matching entry,
      // and removing an absent handler leaves the list unchanged.
      Action<DpcNotice> current = _onResult;
      Action<DpcNotice> previous;
      do
      {
        previous = current;
        var remaining = (Action<DpcNotice>)Delegate.Remove(previous, handler);
        current = Interlocked.CompareExchange(ref _onResult, remaining, previous);
      } while (current != previous);
    }

    public DpcNotice GetBundle()
    {
      // Builds a new notice from three fields of _lastState, so callers cannot change the stored
      // state through the returned object.
      lock (_cacheLock)
      {
        var result = new DpcNotice();
        result.SetComplianceStatus(_lastState.GetComplianceStatus());
        result.Title = _lastState.Title;
        result.Message = _lastState.Message;
        return result;
      }
    }

    public bool IsBundleLoaded()
    {
      // Reports the feature flag's value, not whether any policy is actually stored.
      return _dpcOverSdpV2Enabled;
    }

    /// <summary>
    /// Clears the retained last-known verdict.
    /// </summary>
    public void SaveBundle()
    {
      // Taken because GetBundleInfo reads and UpdateState writes these fields under the same lock.
      lock (_cacheLock)
      {
        ClearRetainedVerdictUnderLock();
      }
    }

    /// <summary>
    /// Returns the current posture status together with the failure cause, used for tray notifications.
    /// A retained Compliant/NonCompliant verdict takes precedence over the current state.
    /// </summary>
    public DpcResultSnapshot GetBundleInfo()
    {
      lock (_cacheLock)
      {
        // A later Pending state, such as a missing policy or identity, keeps the retained verdict,
        // so this still reports the earlier result.
        if (_retainedVerdictStatus.HasValue)
        {
          return new DpcResultSnapshot(
            _retainedVerdictStatus.Value,
            _retainedVerdictTimestamp,
            _retainedVerdictFailureCause);
        }
        // With no retained verdict, status and message come from the current state; the timestamp
        // may still be the last verdict's time.
        return new DpcResultSnapshot(_lastState.GetComplianceStatus(), _retainedVerdictTimestamp, _lastState.Message);
      }
    }

    /// <summary>
    /// Clears the retained verdict. Caller must hold <see cref="_cacheLock"/>.
    /// </summary>
    private void ClearRetainedVerdictUnderLock()
    {
      _retainedVerdictStatus = null;
      _retainedVerdictFailureCause = null;
    }

    public DpcComplianceService(
      YarkonEventReporter yarkonReporter,
      IRemoteCommandChannel dpcManager,
      IDeviceContextState serviceContext,
      IDpcEventReporter healthMonitor,
      ConfigurationManager configurationManager,
      ISessionMonitor sessionChangeNotifier,
      IPlapActivityNotifier plapActivityProvider,
      GlobalConfigManager globalConfigManager)
    {
      // Locks, the cache and the Pending initial state are created before any subscription below,
      // so handlers that fire right after subscribing already see a valid _lastState.
      _cacheLock = new object();
      _stateCache = new AwaitableValue<DpcNotice>();
      _updateBundleSemaphore = new SemaphoreSlim(1, 1);

      _lastState = new DpcNotice();
      _lastState.SetComplianceStatus(DPCComplianceStatus.Pending);
      _lastState.Title = string.Empty;
      _lastState.Message = string.Empty;

      _yarkonReporter = yarkonReporter ?? throw new ArgumentNullException(nameof(yarkonReporter));
      _dpcManager = dpcManager ?? throw new ArgumentNullException(nameof(dpcManager));
      _serviceContext = serviceContext ?? throw new ArgumentNullException(nameof(serviceContext));
      _healthMonitor = healthMonitor ?? throw new ArgumentNullException(nameof(healthMonitor));
      _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
      _sessionChangeNotifier = sessionChangeNotifier ?? throw new ArgumentNullException(nameof(sessionChangeNotifier));
      _plapActivityProvider = plapActivityProvider ?? throw new ArgumentNullException(nameof(plapActivityProvider));
      _globalConfigManager = globalConfigManager ?? throw new ArgumentNullException(nameof(globalConfigManager));

      // Initialize flag from the current global config
      _dpcOverSdpV2Enabled = _globalConfigManager.GlobalConfig?.FeatureFlags?.Contains(DpcOverSdpV2FlagKey) == true;

      // Subscribe to flag changes
      _globalConfigManager.SubscribeToFeatureFlag(DpcOverSdpV2FlagKey, OnDpcOverSdpV2FlagChanged);

      // Library events from the channel are dispatched through this router by HandleDPCLibEvent,
      // and its result handler feeds HandleTotalDpcResult.
      _eventRouter = new DpcEventRouter(yarkonReporter, healthMonitor);
      _eventRouter.GetResultHandler().OnResult += HandleTotalDpcResult;

      _dpcManager.DpcEvent += HandleDPCLibEvent;

      _sessionChangeNotifier.AddSessionChangeHandler(OnSessionChanged);
      _plapActivityProvider.PlapActivityStarted += ActivateBundle;
      _plapActivityProvider.PlapActivityFinished += ReleaseBundle;

      // If this subscription fails, the error is only logged; the service still works but will not
      // re-run on policy changes.
      try
      {
        _configurationManager.Subscribe(
          CMConfigurationSource.DpcPolicy,
          CMSubscriptionType.OnChanged,
          OnGroupPolicyChanged);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "[DPCService] Failed to subscribe to DPC policy changes");
      }
    }

    private void HandleDPCLibEvent(object sender, DpcEventArgs e)
    {
      // Routes each event by Kind to a log writer. Kinds without a writer are reported as a
      // failure event and dropped.
      ILogWriter evtHandler = _eventRouter.GetHandler(e.Kind);
      if (evtHandler == null)
      {
        Logger.Warn($"[DPCService] HandleDPCLibEvent - no handler for event type {e.Kind}");
        _yarkonReporter.ReportEvent(ReportingEvent.BuilDPCFailureEvent("unhandledEvent"));
        return;
      }
      evtHandler.Write(e.Message);
    }

    private void HandleTotalDpcResult(TotalDpcResult data)
    {
      Logger.Info("[DPCService] Received result from DPC lib");

      // Checked before anything else, so a result arriving while paused publishes nothing and
      // uploads nothing.
      if (_isPaused)
      {
        Logger.Info("[DPCService] Paused - skipping result enforcement");
        return;
      }

      try
      {
        if (data == null)
        {
          // A null result counts as NonCompliant, which through UpdateState also disconnects and
          // clears both policy sources.
          _yarkonReporter.ReportEvent(ReportingEvent.BuilDPCFailureEvent("invalidResultData"));
          PublishState(DPCComplianceStatus.NonCompliant, "Empty result from DPC library");
          return;
        }

        if (data.compliant)
        {
          PublishState(DPCComplianceStatus.Compliant);
        }
        else
        {
          // Blank reasons are dropped and the rest are joined. For example, ["Firewall off", " ",
          // "Disk unencrypted"] becomes "Firewall off; Disk unencrypted". A null or all-blank list
          // falls back to the default text.
          var failureReasons = data.failureReason?.Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
          string message = (failureReasons == null || failureReasons.Count == 0)
            ? "Device does not meet posture requirements"
            : string.Join("; ", failureReasons);
          PublishState(DPCComplianceStatus.NonCompliant, message);
        }

        if (data.Data != null)
        {
          // Started without awaiting after the state is published; the upload method logs its own
          // failures.
          _ = UploadDPCCheckResultsAsync(data.Data);
        }
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "[DPCService] Error handling DPC library result");
      }
    }

    private async Task UploadDPCCheckResultsAsync(DpcDataResult data)
    {
      Logger.Info("[DPCService] UploadDPCCheckResults - uploading DPC check results to backend");

      string tenantId = _serviceContext.TenantId;
      string deviceId = _serviceContext.DeviceId;

      // Without both identifiers nothing is sent, and the result is only logged.
      if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(deviceId))
      {
        Logger.Error("[DPCService] Cannot upload DPC results - tenantId or deviceId is null or empty");
        return;
      }

      if (data == null)
      {
        Logger.Error("[DPCService] Cannot upload DPC results - data is null");
        return;
      }

      // Moves the synchronous token refresh and upload calls onto the thread pool.
      await Task.Run(() =>
      {
        try
        {
          _serviceContext.CheckAndRefreshTokensIfExpired();
        }
        catch (Exception ex)
        {
          // A failed refresh is only logged, because the current token may still be valid.
          Logger.Warn(ex, "[DPCService] Failed to refresh tokens before upload - trying anyway");
        }

        try
        {
          var accessToken = _serviceContext.SdpSession?.AccessToken;

          if (string.IsNullOrEmpty(accessToken))
          {
            Logger.Error("[DPCService] Cannot upload DPC results - accessToken is null or empty");
            return;
          }

          // The client gets three retries with exponential backoff at ratio 2.
          var requestOptions = new RequestOptions
          {
            UseExponentialBackoff = true,
            NumRetries = 3,
            BackoffRatio = 2
          };
          var webApiClient = WebApi.NewSmbWebApiClient(null);
          webApiClient.UploadDpcCheckResults(accessToken, tenantId, deviceId, data, requestOptions);

          Logger.Info("[DPCService] DPC check results successfully uploaded");
        }
        catch (Exception ex)
        {
          Logger.Error(ex, "[DPCService] Error uploading DPC results");
        }
      });
    }

    private void PublishNonCompliantIfNoCachedPolicy()
    {
      // While paused, this publishes nothing, so a failed policy write leaves the current state in
      // place.
      if (_isPaused)
      {
        Logger.Info("[DPCService] PublishNonCompliantIfNoCachedPolicy - paused, skipping");
        return;
      }

      // NonCompliant is published only when the active source holds nothing; an earlier stored
      // policy keeps being used.
      var cached = _configurationManager.GetConfiguration(ActiveSource());
      if (string.IsNullOrEmpty(cached))
      {
        Logger.Error("[DPCService] No cached DPC policy available - publishing NonCompliant");
        PublishState(DPCComplianceStatus.NonCompliant, "Failed to fetch DPC policy from cloud");
      }
    }

    private void OnGroupPolicyChanged(CMConfigurationSource source, CMSubscriptionType subscriptionType)
    {
      Logger.Info("[DPCService] DPC policy changed in Configuration Manager - triggering RunBundle(force=true)");
      // Every change forces a run that bypasses throttling, whatever the source or subscription
      // type.
      _ = EnableBundleAsync(true);
    }

    /// <summary>
    /// Gets the CM config source for the current DPC delivery pipeline.
    /// </summary>
    private CMConfigurationSource ActiveSource() =>
      _dpcOverSdpV2Enabled ? CMConfigurationSource.SDPV2DpcPolicy : CMConfigurationSource.SDPV1DpcPolicy;

    /// <summary>
    /// Handles changes of the DPC-over-SDPv2 feature flag.
    /// Does NOT trigger DPC execution.
    /// </summary>
    private void OnDpcOverSdpV2FlagChanged(bool isEnabled)
    {
      // Repeated notifications with the same value return here, so the clear below runs once per
      // switch-off.
      if (isEnabled == _dpcOverSdpV2Enabled)
      {
        return;
      }

      Logger.Info($"[DPCService] {DpcOverSdpV2FlagKey} flag changed to: {isEnabled}");
      _dpcOverSdpV2Enabled = isEnabled;

      // Flag just flipped off: clear the SDPv2-delivered policy.
      if (!isEnabled)
      {
        // Only the SDPV2 source is cleared; the SDPV1 policy stays for the now-active source. No
        // run is started.
        if (!_configurationManager.TryUpdateConfiguration(CMConfigurationSource.SDPV2DpcPolicy, null))
        {
          Logger.Error("[DPCService] Failed to clear SDPV2DpcPolicy on DPC-over-SDPv2 disable");
        }
      }
    }

    public void SetBundleState(bool enabled, object dpcBundle)
    {
      Logger.Info($"[DPCService] UpdateBundle - enabled={enabled}");

      // An enabled policy without a bundle is never written. The stored policy is kept if there is
      // one; otherwise NonCompliant is published.
      if (enabled && dpcBundle == null)
      {
        Logger.Error("[DPCService] UpdateBundle - empty bundle for enabled policy");
        PublishNonCompliantIfNoCachedPolicy();
        return;
      }

      // This path always writes the SDPV1 source. On success with enabled true, the payload is
      // only stored and no run starts here.
      var writeOk = PersistDpcPolicy(enabled, dpcBundle, CMConfigurationSource.SDPV1DpcPolicy);
      if (!writeOk)
      {
        PublishNonCompliantIfNoCachedPolicy();
      }

      // Disabled is published even if the write failed, but the retained verdict is cleared only
      // when the write succeeded.
      if (!enabled)
      {
        PublishState(DPCComplianceStatus.Disabled, clearRetainedVerdict: writeOk);
      }
    }

    /// <summary>
    /// Writes a DPC policy delivered via SDPv2 to the dedicated <see cref="CMConfigurationSource.SDPV2DpcPolicy"/> source.
    /// </summary>
    public void UpdateSdpV2Bundle(bool enabled, object dpcBundle)
    {
      Logger.Info($"[DPCService] UpdateSdpV2Bundle - enabled={enabled}");
      // The write result is ignored and no state is published.
      PersistDpcPolicy(enabled, dpcBundle, CMConfigurationSource.SDPV2DpcPolicy);
    }

    /// <summary>
    /// Serializes and writes the DPC payload to the requested CM source.
    /// When disabled, writes <c>{dpcEnabled:false}</c> without the bundle.
    /// </summary>
    private bool PersistDpcPolicy(bool enabled, object dpcBundle, CMConfigurationSource source)
    {
      try
      {
        // With enabled false the stored JSON carries only the disabled status, because Bundle is
        // set to null.
        var cached = new DpcPayload
        {
          DpcStatus = new DpcStatusInfo2 { Enabled = enabled },
          // Forward the bundle only when the policy is enabled.
          Bundle = enabled ? dpcBundle : null
        };

        // Any serialization or manager exception is turned into a false return value.
        _configurationManager.UpdateConfiguration(source, JsonConvert.SerializeObject(cached));
        Logger.Info($"[DPCService] Wrote {(enabled ? "enabled" : "disabled")} DPC policy to {source}");
        return true;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, $"[DPCService] Failed to write DPC policy to {source}");
        return false;
      }
    }

    public Task RefreshBundleAsync()
    {
      // The retained verdict is cleared on every call, even when the flag is off and no run
      // follows.
      SaveBundle();
      if (!_dpcOverSdpV2Enabled)
      {
        return Task.CompletedTask;
      }
      Logger.Info("[DPCService] Forcing DPC run at login (delivered over SDPv2)");
      return EnableBundleAsync(forceApply: true);
    }

    public Task ClearBundleAsync()
    {
      Logger.Info("[DPCService] Forcing DPC run at pre-login");
      // Forces a run whatever the flag's value.
      return EnableBundleAsync(forceApply: true);
    }

    public async Task EnableBundleAsync(bool forceApply)
    {
      // No cancellation token is used. Concurrent triggers queue here and run one after another,
      // and the release in finally keeps a failing run from blocking later ones.
      await _updateBundleSemaphore.WaitAsync();

      try
      {
        await DoRunBundleLocked(forceApply);
      }
      finally
      {
        _updateBundleSemaphore.Release();
      }
    }

    /// <summary>
    /// Shared implementation behind <see cref="EnableBundleAsync"/>. Assumes the semaphore is held.
    /// </summary>
    private async Task DoRunBundleLocked(bool forceApply)
    {
      Logger.Info($"[DPCService] RunBundle - forceApply={forceApply}, isPaused={_isPaused}");
      // Cleared first, so the cache holds no value until this run or a later one publishes.
      _stateCache.ClearValue();

      DpcPayload policy = null;

      try
      {
        // While paused, Pending is published before the throttle is even checked.
        if (_isPaused)
        {
          Logger.Info("[DPCService] RunBundle - paused, publishing Pending");
          PublishState(DPCComplianceStatus.Pending);
          return;
        }

        if (!forceApply && ShouldThrottle())
        {
          Logger.Info("[DPCService] Throttled - re-publishing last result");
          // A throttled run re-sends a copy of the last state to listeners and the cache without
          // contacting the library.
          NotifyCompliance(GetBundle());
          return;
        }

        var cachedPolicy = _configurationManager.GetConfiguration(ActiveSource());
        if (string.IsNullOrEmpty(cachedPolicy))
        {
          Logger.Info("[DPCService] No DPC policy in cache - updating state to Pending");
          // UpdateState alone records Pending without notifying anyone, so _stateCache keeps the
          // value cleared above until a later publish.
          UpdateState(DPCComplianceStatus.Pending);
          return;
        }

        // Malformed JSON throws into the outer catch, which publishes NonCompliant.
        policy = JsonConvert.DeserializeObject<DpcPayload>(cachedPolicy);
        if (policy?.DpcStatus == null)
        {
          Logger.Error("[DPCService] DPC policy in cache is invalid (missing status)");
          PublishState(DPCComplianceStatus.NonCompliant, "Failed to apply DPC bundle");
          return;
        }

        if (!policy.DpcStatus.Enabled)
        {
          Logger.Info("[DPCService] DPC policy is Disabled - publishing Disabled");
          // A disabled policy also clears the retained verdict, so GetBundleInfo then reports
          // Disabled.
          PublishState(DPCComplianceStatus.Disabled, clearRetainedVerdict: true);
          return;
        }

        var tenantId = _serviceContext.TenantId;
        var deviceId = _serviceContext.DeviceId;
        var userSid = _serviceContext.UserSid;

        bool hasTenant = !string.IsNullOrWhiteSpace(tenantId);
        bool hasDevice = !string.IsNullOrWhiteSpace(deviceId);
        bool hasSid = !string.IsNullOrWhiteSpace(userSid);

        // Tenant, device and user SID must all be non-blank; otherwise Pending is recorded without
        // notification, as with an empty cache.
        if (!hasTenant || !hasDevice || !hasSid)
        {
          Logger.Info(
            "[DPCService] No session identity - skipping bundle run and updating state to Pending " +
            $"(hasTenant={hasTenant}, hasDevice={hasDevice}, hasSid={hasSid})");
          UpdateState(DPCComplianceStatus.Pending);
          return;
        }

        // Identity is sent before the bundle is validated.
        await _dpcManager.SendCommandAsync(tenantId, deviceId, userSid);

        var appliedBundle = false;
        try
        {
          // Only the Bundle part of the payload is sent, not its status wrapper. A false return
          // and a thrown exception both lead to the failure path below.
          appliedBundle = await _dpcManager.ValidateAsync(JsonConvert.SerializeObject(policy.Bundle));
        }
        catch (Exception ex)
        {
          Logger.Error(ex, $"[DPCService] SetBundle threw: {ex.Message}");
        }

        if (!appliedBundle)
        {
          Logger.Error("[DPCService] SetBundle failed to start DPC processing");
          _yarkonReporter.ReportEvent(ReportingEvent.BuildEvent("Dpc", "dpc|device_dpc_failed")
            .WithError(string.Empty, "Failed to start DPC processing"));
          // This NonCompliant result disconnects and wipes both policy sources, so later runs find
          // no policy and record Pending until a new policy is stored.
          PublishState(DPCComplianceStatus.NonCompliant, "Failed to apply DPC bundle");
          return;
        }

        // Success is not published here; the verdict arrives later through HandleTotalDpcResult.
        Logger.Info("[DPCService] DPC bundle applied - waiting for DPC_RESULT event from library");
        policy = null;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "[DPCService] Error in RunBundle");
        // Any unexpected error is treated as NonCompliant, with the same disconnect and policy
        // wipe.
        PublishState(DPCComplianceStatus.NonCompliant, "Failed to apply DPC bundle");
      }
    }

    private bool ShouldThrottle()
    {
      // A locked session throttles regardless of elapsed time.
      if (_sessionLocked)
      {
        Logger.Info("[DPCService] ShouldThrottle - session is locked, throttling");
        return true;
      }

      DateTime? lastTimestamp;
      // Only the timestamp read is locked; the comparison runs on the local copy.
      lock (_cacheLock)
      {
        lastTimestamp = _lastCheckTimestamp;
      }

      // If the service never reached a verdict, or PrepareBundle cleared the timestamp, the run is
      // not throttled.
      if (lastTimestamp.HasValue)
      {
        var timeSinceLastCheck = DateTime.UtcNow - lastTimestamp.Value;
        if (timeSinceLastCheck.TotalMinutes < CheckThrottleMinutes)
        {
          Logger.Info($"[DPCService] ShouldThrottle - last check was less than {CheckThrottleMinutes} minutes ago, throttling");
          return true;
        }
      }

      return false;
    }

    private void PublishState(
      DPCComplianceStatus status,
      string errorMessage = null,
      bool clearRetainedVerdict = false)
    {
      // PublishState is UpdateState followed by NotifyCompliance; callers that use UpdateState
      // alone record the state without informing anyone.
      var state = UpdateState(status, errorMessage, clearRetainedVerdict);
      NotifyCompliance(state);
    }

    public void PrepareBundle()
    {
      Logger.Info("[DPCService] Suspend - clearing timestamp and applying empty bundle to DPC library");

      lock (_cacheLock)
      {
        // Clearing the timestamp lets the next non-forced run skip the time-based throttle.
        _lastCheckTimestamp = null;
      }

      try
      {
        // Not awaited, so only exceptions thrown synchronously are caught here.
        _ = _dpcManager.DisconnectAsync();
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "[DPCService] Error suspending DPC library");
      }
    }

    public void ActivateBundle()
    {
      Logger.Info("[DPCService] Pause");
      // Only sets the flag; a run already in progress continues.
      _isPaused = true;
    }

    public void ReleaseBundle()
    {
      Logger.Info("[DPCService] Resume");
      _isPaused = false;
    }

    /// <summary>
    /// Clears the DPC bundle configuration and publishes Disabled state.
    /// </summary>
    public void Disable()
    {
      // The retained verdict is not cleared here, so GetBundleInfo may still report the last
      // Compliant or NonCompliant result.
      Logger.Info("[DPCService] Disable - clearing CM policy and publishing Disabled");
      ClearAllDpcPolicySources();
      PublishState(DPCComplianceStatus.Disabled);
    }

    /// <summary>
    /// Clears the DPC policy from every CM source so a source switch never resurfaces a stale policy.
    /// </summary>
    private void ClearAllDpcPolicySources([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
    {
      var sources = new[] { CMConfigurationSource.SDPV1DpcPolicy, CMConfigurationSource.SDPV2DpcPolicy };
      foreach (var source in sources)
      {
        // A null value clears the source. On failure the caller's name is logged and the loop
        // still tries the other source.
        if (!_configurationManager.TryUpdateConfiguration(source, null))
        {
          Logger.Error($"[DPCService] {caller} - failed to clear DPC policy source {source}");
        }
      }
    }

    private void OnSessionChanged(SessionChangeReason reason)
    {
      // Lock marks the session locked and disconnects; unlock forces a fresh run. Other reasons
      // are ignored.
      switch (reason)
      {
        case SessionChangeReason.SessionLock:
          Logger.Info("[DPCService] OnSessionChanged Lock - marking session locked and suspending");
          _sessionLocked = true;
          PrepareBundle();
          break;
        case SessionChangeReason.SessionUnlock:
          Logger.Info("[DPCService] OnSessionChanged Unlock - clearing session-locked flag and applying bundle (force=true)");
          _sessionLocked = false;
          _ = EnableBundleAsync(forceApply: true);
          break;
        default:
          break;
      }
    }

    public async Task<DpcNotice> FetchBundleAsync(CancellationToken cancellationToken = default)
    {
      // Waits on the state cache with the caller's token.
      return await _stateCache.GetValueAsync(cancellationToken);
    }

    private DpcNotice UpdateState(DPCComplianceStatus status, string errorMessage = null, bool clearRetainedVerdict = false)
    {
      Logger.Info($"[DPCService] Updating state - complianceStatus={status}, " +
        $"hasErrorMessage={!string.IsNullOrEmpty(errorMessage)}");

      // For example, "Firewall off" gives Title "DevicePostureCheckFailed" and Message "Failure
      // cause:" followed by two newlines and "Firewall off". A null or empty message leaves both
      // empty.
      bool hasError = !string.IsNullOrEmpty(errorMessage);
      var title = hasError ? "DevicePostureCheckFailed" : string.Empty;
      var message = hasError ? string.Concat("Failure cause:", Environment.NewLine, Environment.NewLine, errorMessage) : string.Empty;

      DpcNotice state;
      lock (_cacheLock)
      {
        state = new DpcNotice();
        state.SetComplianceStatus(status);
        state.Title = title;
        state.Message = message;

        _lastState = state;

        // Only a verdict updates the timestamp and the retained verdict; Pending and Disabled keep
        // them unless clearRetainedVerdict is set.
        if (status == DPCComplianceStatus.Compliant || status == DPCComplianceStatus.NonCompliant)
        {
          _lastCheckTimestamp = DateTime.UtcNow;
          _retainedVerdictTimestamp = _lastCheckTimestamp;
          _retainedVerdictStatus = status;
          _retainedVerdictFailureCause = message;
        }
        else if (clearRetainedVerdict)
        {
          ClearRetainedVerdictUnderLock();
        }
      }

      // These side effects run outside the lock, after the state is recorded.
      if (status == DPCComplianceStatus.NonCompliant ||
          status == DPCComplianceStatus.Disabled)
      {
        PrepareBundle();
      }

      if (status == DPCComplianceStatus.NonCompliant)
      {
        Logger.Info("[DPCService] NonCompliant - clearing CM policy");
        // Wiping both sources makes later runs find no policy, so they record Pending until a new
        // policy is written.
        ClearAllDpcPolicySources();
      }

      return state;
    }

    private void NotifyCompliance(DpcNotice state)
    {
      Logger.Info($"[DPCService] Notifying subscribers - status={state.GetComplianceStatus()}");

      try
      {
        // The field is read once here. A throwing subscriber stops the remaining ones in the
        // multicast list, but the finally block still updates the cache.
        _onResult?.Invoke(state);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, $"[DPCService] OnResult subscriber threw: {ex.Message}");
      }
      finally
      {
        _stateCache.SetValue(state);
      }
    }
  }
}
