using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cphsmon.Api;
using Cphsmon.Api.Constants;
using Cphsmon.Api.Model;
using Newtonsoft.Json;
using Zenrora.SelfProtection.Common;
using Zenrora.SelfProtection.Config;
using Zenrora.SelfProtection.Events;
using Zenrora.SelfProtection.RegistryProtection;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.SwgAlwaysOn;
using NLog;

namespace Zenrora.SelfProtection
{
    /// <summary>
    /// The cphsmon-api lifecycle owner: the initialize state (initialize runs once), Start/Stop of
    /// protection and Uninitialize. The protection config is built from the feature flags, and a change
    /// of any protection flag re-applies protection with the new config.
    /// </summary>
    public class SelfProtectionService : ISelfProtectionService, IDisposable
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger("selfprotection");

        // The agent's Windows services that are protected against deletion while protection is on.
        // Deletion is denied when protection starts and allowed again on initialize and when protection
        // stops or fails to start.
        internal static readonly string[] _protectedServiceNames =
        {
            DorlaTorProcess.MainServiceName,
            DorlaTorProcess.HelperServiceName,
            DorlaTorProcess.VpnHostServiceName,
            DorlaTorProcess.NetfilterServiceName,
            DorlaTorProcess.WireGuardServiceName,
            DorlaTorProcess.TapServiceName,
        };

        // Best-effort over all protected services: one failing service reports instead of
        // silently skipping the rest.
        private static bool EditProtectedServices(string operationName, Func<string, ServiceDaclEditResult> operation)
        {
            // Ends false if any service failed, but every service is still attempted.
            bool allSucceeded = true;
            foreach (string serviceName in _protectedServiceNames)
            {
                ServiceDaclEditResult result = operation(serviceName);
                string context = $"[SelfProtection] {operationName} deletion of {serviceName}";
                switch (result)
                {
                    case ServiceDaclEditResult.Applied:
                        _logger.Info($"{context}: applied");
                        break;
                    case ServiceDaclEditResult.AlreadyAsRequested:
                        _logger.Info($"{context}: already as requested");
                        break;
                    // A service that is not installed counts as success, so optional services
                    // never fail hardening.
                    case ServiceDaclEditResult.ServiceMissing:
                        _logger.Info($"{context}: service not installed");
                        break;
                    default:
                        _logger.Error($"{context} failed");
                        allSucceeded = false;
                        break;
                }
            }
            return allSucceeded;
        }

        private static bool DenyDeletionOfProtectedServices()
            => EditProtectedServices("deny", ServiceHelper.DenyServiceDeletion);

        private static bool AllowDeletionOfProtectedServices()
            => EditProtectedServices("allow", ServiceHelper.AllowServiceDeletion);

        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        private readonly Cphsmon.Api.ICphsmonApi _api;
        private readonly SelfProtectionConfigBuilder _builder;
        private readonly IProtectionInventory _inventory;
        private readonly AeDebugManager _aeDebug;
        private readonly IStartupApprovalManager _startupApproval;
        private readonly IEventsManager _eventsManager;
        private readonly GlobalConfigManager _globalConfigManager;
        private ProtectionState _state;
        private bool _initialized;
        // Intent to be Started, independent of whether that start currently succeeds. Set by Start;
        // cleared by Stop and Uninitialize. Lets a protection flag change re-apply protection only
        // when protection was requested.
        private bool _startRequested;
        // Guards teardown so flag-driven dispatches and Dispose never race on the SDK instance.
        private int _disposed; // 0 = live, 1 = disposed
        // Latched from GlobalConfig and kept current via subscription. Volatile so the
        // SDK's event thread sees the update without holding _lock.
        private volatile bool _antiTamperingEventsDisabled;
        private volatile bool _registryProtectionDisabled;
        private volatile bool _fileSystemProtectionDisabled;
        private volatile bool _processProtectionDisabled;

        public ProtectionState State => _state;

        public SelfProtectionService(Cphsmon.Api.ICphsmonApi api,
                                     SelfProtectionConfigBuilder builder,
                                     IProtectionInventory inventory,
                                     AeDebugManager aeDebug,
                                     IStartupApprovalManager startupApproval,
                                     IEventsManager eventsManager,
                                     GlobalConfigManager globalConfigManager)
        {
            _api = api;
            _builder = builder;
            _inventory = inventory;
            _aeDebug = aeDebug;
            _startupApproval = startupApproval;
            _eventsManager = eventsManager;
            _globalConfigManager = globalConfigManager;

            // Missing GlobalConfig or FeatureFlags counts as flag absent, which means enabled. The
            // same rule applies to the three flags below.
            _antiTamperingEventsDisabled = _globalConfigManager.GlobalConfig?.FeatureFlags?.Contains("ffKey.agent.antitampering.events.disabled") ?? false;
            _globalConfigManager.SubscribeToFeatureFlag("ffKey.agent.antitampering.events.disabled", OnDisableAntiTamperingEventsFlagChanged);

            _registryProtectionDisabled = _globalConfigManager.GlobalConfig?.FeatureFlags?.Contains("ffKey.agent.disable.registry.protection") ?? false;
            _globalConfigManager.SubscribeToFeatureFlag("ffKey.agent.disable.registry.protection", OnDisableRegistryProtectionFlagChanged);

            _fileSystemProtectionDisabled = _globalConfigManager.GlobalConfig?.FeatureFlags?.Contains("ffKey.agent.disable.file.protection") ?? false;
            _globalConfigManager.SubscribeToFeatureFlag("ffKey.agent.disable.file.protection", OnDisableFileSystemProtectionFlagChanged);

            _processProtectionDisabled = _globalConfigManager.GlobalConfig?.FeatureFlags?.Contains("ffKey.agent.disable.process.protection") ?? false;
            _globalConfigManager.SubscribeToFeatureFlag("ffKey.agent.disable.process.protection", OnDisableProcessProtectionFlagChanged);

            // Subscribed last, after the flag fields are seeded, so the event handler never reads
            // an unset value.
            _api.OnDebugLogMessage += OnSdkDebugLog;
            _api.OnProtectionEvent += OnProtectionEvent;
        }

        public async Task<bool> Initialize()
        {
            // This check runs before _lock is taken, because Dispose disposes _lock.
            ObjectDisposedException.ThrowIf(_disposed != 0, this);

            await _lock.WaitAsync();
            try
            {
                if (_initialized)
                {
                    _logger.Info("[SelfProtection] already initialized");
                    return true;
                }

                _logger.Info("[SelfProtection] initializing cphsmon-api");

                /* Initialize runs once. Before it, lift the delete-deny on the agent's services so they
                 * do not keep a deny from an earlier run while protection is not started. */
                bool result;
                try
                {
                    result = await Task.Run(() =>
                    {
                        // Its result is ignored, so a failure here is only logged and does not
                        // block initialize.
                        AllowDeletionOfProtectedServices();
                        return _api.Initialize();
                    });
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[SelfProtection] initialize threw; leaving _initialized=false");
                    return false;
                }

                // Set only on success, so a failed initialize can be retried, and Start keeps
                // refusing until one succeeds.
                _initialized = result;
                if (!result)
                {
                    _logger.Error("[SelfProtection] cphsmon-api initialize failed");
                }
                return result;
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task<bool> Start()
        {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);

            await _lock.WaitAsync();
            try
            {
                // Record intent before attempting, so a later flag change can still re-apply
                // the fresh config even if this attempt fails.
                _startRequested = true;
                return await StartLocked();
            }
            finally { _lock.Release(); }
        }

        /** Performs the actual start. Caller must hold <see cref="_lock"/>. Does NOT set _startRequested -
         * re-applies triggered by a protection flag change enter through here too. */
        private async Task<bool> StartLocked()
        {
            // Returns false without touching state. Start still records the request, so a
            // successful re-apply can bring protection up later once initialized.
            if (!_initialized)
            {
                _logger.Error("[SelfProtection] cannot start: not initialized");
                return false;
            }

            // Treating Starting as success lets a second caller skip a duplicate SDK start. Under
            // _lock, Starting is only seen while a start is in progress.
            if (_state == ProtectionState.Started || _state == ProtectionState.Starting)
            {
                _logger.Info("[SelfProtection] already starting/started");
                return true;
            }

            /* set state before starting, to avoid multiple starts */
            _state = ProtectionState.Starting;
            _logger.Info("[SelfProtection] starting protection");

            /* Snapshot the flag the config is built from, so the post-start check below uses
             * what this attempt actually used rather than the live value. */
            bool registryProtectionDisabled = _registryProtectionDisabled;

            bool result;
            try
            {
                // A Build exception lands in the catch below, with state reverted to Stopped and
                // deletion allowed again. Services only become undeletable inside the Task.Run,
                // after Build has succeeded.
                var config = _builder.Build(registryProtectionDisabled, _fileSystemProtectionDisabled, _processProtectionDisabled);
                EnsureWorkDirectory();
                /* Service hardening and the SDK start stay off-thread. */
                result = await Task.Run(() =>
                {
                    /* Deny deletion of the agent's services on every protection start. A failure is logged. */
                    if (!DenyDeletionOfProtectedServices())
                    {
                        _logger.Error("[SelfProtection] service hardening incomplete; starting anyway");
                    }
                    // Start is still called when hardening was incomplete. A service delete-deny
                    // failure never blocks protection.
                    return _api.Start(config);
                });
            }
            catch (Exception ex)
            {
                _state = ProtectionState.Stopped;
                // A failed start must not leave the agent's services undeletable while protection is off.
                await Task.Run(AllowDeletionOfProtectedServices);
                _logger.Error(ex, "[SelfProtection] start threw; state reverted to Stopped");
                return false;
            }

            if (result)
            {
                _state = ProtectionState.Started;
                _logger.Info("[SelfProtection] started");
                _aeDebug.SetToDumpCreator();

                // Re-assert the agent's Startup apps entry each time protection comes up.
                if (!registryProtectionDisabled
                    && _inventory.AgentShouldAutoStart
                    && !_startupApproval.EnsureAgentStartupEnabled())
                {
                    _logger.Error("[SelfProtection] started, but the agent Startup apps entry could not be turned on; retrying at the next protection start");
                }

                return true;
            }

            // The SDK reported failure without throwing. The service state and the delete-deny are
            // unwound the same way as in the catch above.
            _state = ProtectionState.Stopped;
            await Task.Run(AllowDeletionOfProtectedServices);
            _logger.Error("[SelfProtection] cphsmon-api start failed");

            return false;
        }

        public async Task<bool> Stop() 
        {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            return await StopCore();
        }

        private async Task<bool> StopCore()
        {
            await _lock.WaitAsync();
            try
            {
                _startRequested = false;
                return await StopLocked();
            }
            finally
            {
                _lock.Release();
            }
        }

        /** Performs the actual stop. Caller must hold <see cref="_lock"/>. Does NOT clear _startRequested -
         * callers that want to cancel the intent clear it themselves before calling. */
        private async Task<bool> StopLocked()
        {
            // When not initialized there is nothing to stop, but the false result tells the caller
            // no stop happened.
            if (!_initialized)
            {
                _logger.Error("[SelfProtection] cannot stop: not initialized");
                return false;
            }

            // A stop while Stopped is a no-op success, so stopping twice and Dispose after Stop
            // both work.
            if (_state == ProtectionState.Stopped)
            {
                _logger.Info("[SelfProtection] already stopped");
                return true;
            }

            /* set state before stopping, to avoid multiple stops */
            _state = ProtectionState.Stopping;
            _logger.Info("[SelfProtection] stopping protection");

            bool result;
            try
            {
                result = await Task.Run(() =>
                {
                    // Deletion is allowed again only after the SDK confirms the stop. If the stop
                    // fails or throws, the delete-deny stays in place and state goes back to
                    // Started.
                    bool stopped = _api.Stop();
                    // Once protection is off, allow deletion of the agent's services again.
                    if (stopped)
                    {
                        AllowDeletionOfProtectedServices();
                    }
                    return stopped;
                });
            }
            catch (Exception ex)
            {
                // A throwing stop is treated as still running, so a later Stop or re-apply tries
                // the stop again instead of seeing Stopped.
                _state = ProtectionState.Started;
                _logger.Error(ex, "[SelfProtection] stop threw; state reverted to Started");
                return false;
            }

            if (result)
            {
                _state = ProtectionState.Stopped;
                // Restored only on a confirmed stop, so it pairs with the SetToDumpCreator call on
                // a successful start.
                _aeDebug.RestoreOriginal();
                _logger.Info("[SelfProtection] stopped");
                return true;
            }
            else
            {
                _state = ProtectionState.Started;
                _logger.Error("[SelfProtection] cphsmon-api stop failed; state reverted to Started");
                return false;
            }
        }

        public async Task<bool> Uninitialize()
        {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            return await UninitializeCore();
        }

        private async Task<bool> UninitializeCore()
        {
            await _lock.WaitAsync();

            try
            {
                if (!_initialized)
                {
                    return true;
                }

                bool result;
                try
                {
                    result = await Task.Run(() => _api.Uninitialize());
                }
                catch (Exception ex)
                {
                    // Keep _initialized and state consistent with the real SDK state
                    _logger.Error(ex, "[SelfProtection] uninitialize threw; _initialized/state left unchanged");
                    return false;
                }

                if (result)
                {
                    // This path does not call the SDK Stop or allow deletion again. Callers that
                    // may be running stop first, as Dispose does.
                    _aeDebug.RestoreOriginal();
                    _state = ProtectionState.Stopped;
                    _initialized = false;
                    _startRequested = false;
                    _logger.Info("[SelfProtection] uninitialized");
                    return true;
                }
                else
                {
                    _logger.Error("[SelfProtection] cphsmon-api uninitialize failed");
                    return false;
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        public void Dispose()
        {
            // Only the first caller tears down. Any later call returns straight away, even while
            // the first is still running.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            try
            {
                /* Stop handing SDK callbacks and flag notifications into this torn-down object. */
                _api.OnDebugLogMessage -= OnSdkDebugLog;
                _api.OnProtectionEvent -= OnProtectionEvent;
                _globalConfigManager.UnsubscribeToFeatureFlag("ffKey.agent.antitampering.events.disabled", OnDisableAntiTamperingEventsFlagChanged);
                _globalConfigManager.UnsubscribeToFeatureFlag("ffKey.agent.disable.registry.protection", OnDisableRegistryProtectionFlagChanged);
                _globalConfigManager.UnsubscribeToFeatureFlag("ffKey.agent.disable.file.protection", OnDisableFileSystemProtectionFlagChanged);
                _globalConfigManager.UnsubscribeToFeatureFlag("ffKey.agent.disable.process.protection", OnDisableProcessProtectionFlagChanged);

                if (_state != ProtectionState.Stopped)
                {
                    // Runs StopCore on a pool thread and blocks for it, so Dispose can wait on
                    // _lock without a captured synchronization context. StopCore also clears
                    // _startRequested, so a re-apply that runs after teardown finds nothing to
                    // apply. The public Stop is skipped because _disposed is already 1 and it
                    // would throw.
                    Task.Run(() => StopCore()).GetAwaiter().GetResult();
                }
                // Uninitialize runs even when the stop above failed or found protection already
                // stopped. UninitializeCore returns true straight away when initialize never
                // succeeded.
                Task.Run(() => UninitializeCore()).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[SelfProtection] Dispose teardown threw; attempting AeDebug restore");
                try
                {
                    _aeDebug.RestoreOriginal();
                }
                catch (Exception restoreException)
                {
                    _logger.Error(restoreException, "[SelfProtection] AeDebug restore threw during Dispose");
                }
            }
            finally
            {
                // Disposed last, after teardown has released it. A DispatchRestart task still
                // queued from a flag change that came in just before _disposed was set can then
                // fail in WaitAsync; its wrapper logs the exception.
                _lock.Dispose();
            }
        }

        /* Makes sure the driver's work directory exists before protection starts; without it the
         * hash cache does not persist. */
        private void EnsureWorkDirectory()
        {
            try
            {
                _inventory.EnsureWorkDirectory();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException)
            {
                _logger.Warn(ex, "[SelfProtection] could not create the driver work directory " + _inventory.WorkDir
                            + "; the hash cache will not persist");
            }
        }

        private void OnProtectionEvent(ProtectionEventType eventType, ProtectionEventBase evt)
        {
            // Read without _lock on the SDK's event thread. A flag change takes effect for the
            // next event.
            if (_antiTamperingEventsDisabled)
            {
                _logger.Trace($"[SelfProtection] anti-tampering events disabled by feature flag, dropping event ({eventType})");
                return;
            }

            // A fresh id per event ties the trace line to the reported event.
            Guid evtId = Guid.NewGuid();
            _logger.Trace($"[SelfProtection] received protection event [{evtId}] ({eventType}), " +
                $"data: {JsonConvert.SerializeObject(evt)}");

            _eventsManager.ReportAntiTamperingEvent(evtId, eventType, evt);
        }

        // ffKey.agent.antitampering.events.disabled - when set, protection events are not reported

        private void OnDisableAntiTamperingEventsFlagChanged(bool disabled)
        {
            // Event driven path
            if (disabled == _antiTamperingEventsDisabled) return;
            _logger.Info($"[SelfProtection] {"ffKey.agent.antitampering.events.disabled"} flag changed to: {disabled}");
            _antiTamperingEventsDisabled = disabled;
        }

        // ffKey.agent.disable.registry.protection - restarts protection so the new config takes effect

        private void OnDisableRegistryProtectionFlagChanged(bool disabled)
        {
            // Event driven path
            if (disabled == _registryProtectionDisabled) return;
            _logger.Info($"[SelfProtection] {"ffKey.agent.disable.registry.protection"} flag changed to: {disabled}");
            _registryProtectionDisabled = disabled;

            // The flag value is recorded even after Dispose, but no restart is dispatched then,
            // because the SDK instance is being torn down.
            if (_disposed != 0) return;
            // Rebuilds the config and restarts if protection was requested. It runs off this
            // thread under _lock, so it queues behind any Start or Stop in progress.
            DispatchRestart();
        }

        // ffKey.agent.disable.file.protection - restarts protection so the new config takes effect
        private void OnDisableFileSystemProtectionFlagChanged(bool disabled)
        {
            // Event driven path
            if (disabled == _fileSystemProtectionDisabled) return;
            _logger.Info($"[SelfProtection] {"ffKey.agent.disable.file.protection"} flag changed to: {disabled}");
            _fileSystemProtectionDisabled = disabled;

            if (_disposed != 0) return;
            DispatchRestart();
        }

        // ffKey.agent.disable.process.protection
        private void OnDisableProcessProtectionFlagChanged(bool disabled)
        {
            // Event driven path
            if (disabled == _processProtectionDisabled) return;
            _logger.Info($"[SelfProtection] {"ffKey.agent.disable.process.protection"} flag changed to: {disabled}");
            _processProtectionDisabled = disabled;

            if (_disposed != 0) return;
            DispatchRestart();
        }

        /* The async part logs its own outcome rather than leaving an unobserved faulted task for the
         * flag-driven callbacks above, which cannot await. */
        protected virtual void DispatchRestart()
        {
            // Fire and forget: the flag callback must not block the caller, and
            // ReapplyProtectionConfigAsync serializes against the rest of the service under _lock.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ReapplyProtectionConfigAsync();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[SelfProtection] failed to re-apply protection config after protection flag change");
                }
            });
        }

        /* Re-applies protection with a config rebuilt from the current flags. Takes _lock and calls
           the Locked variants directly. */
        protected async Task ReapplyProtectionConfigAsync()
        {
            await _lock.WaitAsync();
            try
            {
                // If protection was never requested, the next explicit Start picks up the fresh config.
                if (!_startRequested)
                {
                    _logger.Info("[SelfProtection] protection flag changed while protection is off; nothing to apply");
                    return;
                }

                // Stopped together with a request means the last start failed. A start here
                // retries with the new flags.
                if (_state == ProtectionState.Stopped)
                {
                    // Protection was requested but is down (e.g. a previous start failed): start it
                    // directly with the config built from the current flags.
                    _logger.Info("[SelfProtection] protection is stopped; starting it with the new protection flags");
                    if (!await StartLocked())
                    {
                        _logger.Error("[SelfProtection] start after protection flag change failed; protection stays down until the next profile or protection flag change");
                    }
                }
                else if (_state == ProtectionState.Started)
                {
                    /* The config is applied by restarting protection: stop, then start with the new config. */
                    _logger.Info("[SelfProtection] protection is started; restarting it with the new protection flags");
                    // If the stop fails, the start is not attempted, and the old config stays
                    // active rather than protection going down.
                    if (!await StopLocked())
                    {
                        _logger.Error("[SelfProtection] could not stop protection to re-apply the protection flag change; the driver keeps the previous config");
                        return;
                    }
                    // After a successful stop a failed start leaves protection off. Deletion is
                    // allowed again by StartLocked.
                    if (!await StartLocked())
                    {
                        _logger.Error("[SelfProtection] restart after protection flag change failed to start; protection stays down until the next profile or protection flag change");
                    }
                }
                else
                {
                    // Starting and Stopping are only set while _lock is held and are always
                    // resolved before it is released, so reaching this branch means state was left
                    // inconsistent elsewhere.
                    _logger.Warn($"[SelfProtection] unexpected state {_state} while re-applying protection flags");
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        private static void OnSdkDebugLog(DebugLogSeverity severity, string message)
        {
            switch (severity)
            {
                case DebugLogSeverity.Error:
                    _logger.Error(message); break;
                case DebugLogSeverity.Warning:
                    _logger.Warn(message); break;
                case DebugLogSeverity.Info:
                    _logger.Info(message); break;
                case DebugLogSeverity.Verbose:
                    _logger.Trace(message); break;
                default:
                    // Severities with no mapping are logged at Info with the raw severity kept as
                    // a prefix.
                    _logger.Info($"[{severity}] {message}"); break;
            }
        }
    }
}
