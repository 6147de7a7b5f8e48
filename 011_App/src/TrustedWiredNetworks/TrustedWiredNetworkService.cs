/*
 * Links a trusted network monitor to UI callbacks and to registered delegates. The constructor
 * subscribes to the monitor's connected, disconnected and SWG-state events. Connected and
 * disconnected events raise the listener delegates, may send a user notification, and then publish
 * the trusted state through a single drain loop, so the UI gets states in order without a lock
 * being held during callbacks. SWG changes that arrive with no user session are flagged and
 * re-applied at session start if the monitor still reports SWG disabled. Standalone init applies
 * persisted settings only when no session is active, and it replays the state whenever the UI
 * holder changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Ipc;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Resources;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Service;

namespace TrustedWiredNetworks
{
    public class TrustedWiredNetworkService : EventSubscriptions.IEventRegistry, SessionEvents.ISessionListener
    {
        private static readonly Logger Log;

        private TrustedNetworkMonitor trustedNetworkMonitor;

        /// <summary>
        /// May be null; GetUiCallbacks then returns null, and every callback use is
        /// null-conditional, so pushes are silently dropped.
        /// </summary>
        private readonly App.Ipc.IHolder<ISvcToUiCallbacks> uiCallbacksHolder;

        private readonly DeviceState.IDeviceContextState deviceState;

        private readonly UserConfigManager userConfigManager;

        /// <summary>
        /// Optional; it is invoked on each connected event, and when it is null a null profile is
        /// passed to the policy check.
        /// </summary>
        private readonly Func<UserProfile> profileProvider;

        // Synchronizes the delivery queue; never held while invoking callbacks.
        private readonly object deliveryLock;

        // Guards the pending SWG change flag.
        private readonly object swgPendingLock;

        // Latest trusted state awaiting delivery plus drain-worker flags, all
        // protected by deliveryLock.
        private bool? lastTrustedState;

        /// <summary>
        /// Value the drain loop still has to deliver, where null means nothing is waiting; it is
        /// overwritten rather than queued, so rapid changes collapse to the latest one.
        /// </summary>
        private bool? pendingTrustedState;

        /// <summary>
        /// True while one thread owns the drain loop; other publishers only set pendingTrustedState
        /// and return.
        /// </summary>
        private bool isDraining;

        // Set when an SWG change was skipped because no session existed;
        // cleared once it is handled after session start.
        private bool swgChangePending;

        // Handlers for SWG on/off requests driven by the trusted state.
        private TrustedNetworkChangedHandler swgChangedHandlers;

        private EventHandler connectedListeners;

        private EventHandler disconnectedListeners;

        private App.Ipc.IHolder<ISvcToUiCallbacks> GetUiCallbacksHolder()
        {
            return uiCallbacksHolder;
        }

        private ISvcToUiCallbacks GetUiCallbacks()
        {
            return GetUiCallbacksHolder()?.GetValue();
        }

        public void AddSwgChangedHandler(TrustedNetworkChangedHandler handler)
        {
            // Lock-free add: CompareExchange is retried until no other thread has swapped the
            // delegate between the read and the write, so concurrent adds and removes are not
            // lost.
            TrustedNetworkChangedHandler current = swgChangedHandlers;
            TrustedNetworkChangedHandler observed;
            TrustedNetworkChangedHandler updated;
            do
            {
                observed = current;
                updated = (TrustedNetworkChangedHandler)Delegate.Combine(observed, handler);
                current = Interlocked.CompareExchange(ref swgChangedHandlers, updated, observed);
            }
            while (current != observed);
        }

        public void RemoveSwgChangedHandler(TrustedNetworkChangedHandler handler)
        {
            TrustedNetworkChangedHandler current = swgChangedHandlers;
            TrustedNetworkChangedHandler observed;
            TrustedNetworkChangedHandler updated;
            do
            {
                observed = current;
                // Removing a handler that is not present leaves the delegate unchanged, and the
                // loop ends after one pass.
                updated = (TrustedNetworkChangedHandler)Delegate.Remove(observed, handler);
                current = Interlocked.CompareExchange(ref swgChangedHandlers, updated, observed);
            }
            while (current != observed);
        }

        /// <summary>
        /// Adds to connectedListeners, which are raised first in OnTrustedNetworkConnected.
        /// </summary>
        public void AddStatusListener(EventHandler handler)
        {
            EventHandler current = connectedListeners;
            EventHandler observed;
            EventHandler updated;
            do
            {
                observed = current;
                updated = (EventHandler)Delegate.Combine(observed, handler);
                current = Interlocked.CompareExchange(ref connectedListeners, updated, observed);
            }
            while (current != observed);
        }

        public void RemoveStatusListener(EventHandler handler)
        {
            EventHandler current = connectedListeners;
            EventHandler observed;
            EventHandler updated;
            do
            {
                observed = current;
                updated = (EventHandler)Delegate.Remove(observed, handler);
                current = Interlocked.CompareExchange(ref connectedListeners, updated, observed);
            }
            while (current != observed);
        }

        /// <summary>
        /// Adds to disconnectedListeners, which are raised in OnTrustedNetworkDisconnected before
        /// the false state is published.
        /// </summary>
        public void AddSystemListener(EventHandler handler)
        {
            EventHandler current = disconnectedListeners;
            EventHandler observed;
            EventHandler updated;
            do
            {
                observed = current;
                updated = (EventHandler)Delegate.Combine(observed, handler);
                current = Interlocked.CompareExchange(ref disconnectedListeners, updated, observed);
            }
            while (current != observed);
        }

        public void RemoveSystemListener(EventHandler handler)
        {
            EventHandler current = disconnectedListeners;
            EventHandler observed;
            EventHandler updated;
            do
            {
                observed = current;
                updated = (EventHandler)Delegate.Remove(observed, handler);
                current = Interlocked.CompareExchange(ref disconnectedListeners, updated, observed);
            }
            while (current != observed);
        }

        /// <summary>
        /// Starts trusted network monitoring. <paramref name="profileProvider"/>
        /// resolves the current user profile for the internet-access pop-up decision.
        /// </summary>
        public TrustedWiredNetworkService(TrustedNetworkMonitor monitor, App.Ipc.IHolder<ISvcToUiCallbacks> uiCallbacks, DeviceState.IDeviceContextState deviceContextState, UserConfigManager configManager, Func<UserProfile> profileProvider = null)
        {
            // The locks are created first because the event handlers subscribed below use them.
            deliveryLock = new object();
            swgPendingLock = new object();
            Log.Info("Trusted wired networks initialization started");
            trustedNetworkMonitor = monitor;
            uiCallbacksHolder = uiCallbacks;
            deviceState = deviceContextState;
            userConfigManager = configManager;
            this.profileProvider = profileProvider;
            // The fields are assigned before subscribing, so the handlers find them set if an
            // event arrives right away.
            trustedNetworkMonitor.AddTrustedNetworkConnected(OnTrustedNetworkConnected);
            trustedNetworkMonitor.AddTrustedNetworkDisconnected(OnTrustedNetworkDisconnected);
            trustedNetworkMonitor.AddSwgStateChanged(OnSwgStateChanged);
            Log.Info("Trusted wired networks initialization finished");
            LogTrustedNetworkSettings();
        }

        public void LogTrustedNetworkSettings()
        {
            // The settings singleton may be null; this line then logs an empty value before the
            // warning below.
            Log.Info($"TrustedWiredNetworksEnabled: {ServiceSettings.Instance?.TrustedWiredNetworksEnabled}");
            if (ServiceSettings.Instance == null)
            {
                Log.Warn("ServiceSettings.Instance is null");
                return;
            }
            if (ServiceSettings.Instance.TrustedWiredNetworks == null)
            {
                Log.Warn("ServiceSettings.Instance.TrustedWiredNetworks is null");
                return;
            }
            Log.Info($"Service settings contain {ServiceSettings.Instance.TrustedWiredNetworks.Length} trusted network definitions");
            TrustedWiredNetworkSetting[] trustedWiredNetworks = ServiceSettings.Instance.TrustedWiredNetworks;
            for (int i = 0; i < trustedWiredNetworks.Length; i++)
            {
                TrustedWiredNetworkSetting trustedWiredNetworkSetting = trustedWiredNetworks[i];
                Log.Info("TrustedWiredNetworkDefinition: " + trustedWiredNetworkSetting.ToString());
            }
        }

        public bool IsEnabled()
        {
            // Each call re-runs the monitor's network check and returns its result.
            return trustedNetworkMonitor.RecheckNetworkEnvironment();
        }

        public bool IsConnected()
        {
            return trustedNetworkMonitor.IsConnectedToTrustedNetwork();
        }

        /// <summary>
        /// Starts trusted network monitoring for the standalone service when
        /// no management session is active.
        /// </summary>
        public void InitializeStandalone()
        {
            // The handler is registered before the session check, so UI replays also happen when a
            // session already exists.
            if (GetUiCallbacksHolder() != null)
            {
                GetUiCallbacksHolder().AddChangedHandler(OnUiAttached);
            }
            Log.Info("Standalone trusted network: init, session " + ((deviceState?.CurrentUserSession == null) ? "none" : "active"));
            // With a session active, the persisted settings are not applied here.
            if (deviceState?.CurrentUserSession != null)
            {
                return;
            }
            ApplyStandaloneSettings();
        }

        // UI attach: re-push the trusted state.
        private void OnUiAttached(object sender, EventArgs e)
        {
            if (GetUiCallbacks() == null)
            {
                return;
            }
            Log.Info("Standalone trusted network: UI attached, replaying trusted state");
            // Null makes PublishTrustedState resend the last state instead of a new one.
            PublishTrustedState(null);
        }

        // Publish the trusted state and start a delivery drain if needed; a
        // null argument replays the last state, or asks the monitor if none.
        private void PublishTrustedState(bool? state)
        {
            bool ownsDrain = false;
            object syncRoot = deliveryLock;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(syncRoot, ref lockTaken);
                // Example: with state null and lastTrustedState true, true is resent; if both are
                // null, the monitor is asked directly.
                lastTrustedState = state ?? (lastTrustedState ?? trustedNetworkMonitor.IsConnectedToTrustedNetwork());
                pendingTrustedState = lastTrustedState;
                // A thread that is already draining will pick up the new pending value. Example:
                // thread A is delivering true and B publishes false, so B sets pending to false
                // and returns, and A's loop then delivers false.
                if (isDraining)
                {
                    return;
                }
                isDraining = true;
                ownsDrain = true;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncRoot);
                }
            }
            try
            {
                while (true)
                {
                    syncRoot = deliveryLock;
                    lockTaken = false;
                    bool trusted;
                    try
                    {
                        Monitor.Enter(syncRoot, ref lockTaken);
                        // isDraining is cleared under the same lock as this check, so any
                        // publisher that comes after it sees false and starts its own drain.
                        if (!pendingTrustedState.HasValue)
                        {
                            isDraining = false;
                            ownsDrain = false;
                            break;
                        }
                        trusted = pendingTrustedState.Value;
                        // Pending is cleared before the lock is released, so each value is
                        // delivered once.
                        pendingTrustedState = null;
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(syncRoot);
                        }
                    }
                    try
                    {
                        // The callback runs outside the lock so other publishers are not blocked;
                        // a publish from inside the callback only sets pending because isDraining
                        // is still true.
                        GetUiCallbacks()?.OnTrustedNetworkConnectionChanged(trusted);
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged and the loop continues, so one failed push does
                        // not stop later states.
                        Log.Error(ex, $"Failed to push trusted network state {trusted}");
                    }
                }
            }
            finally
            {
                // If the loop exits by an exception, ownsDrain is still true and isDraining is
                // reset so later publishes can start a drain; after a normal break, ownsDrain is
                // already false.
                if (ownsDrain)
                {
                    syncRoot = deliveryLock;
                    lockTaken = false;
                    try
                    {
                        Monitor.Enter(syncRoot, ref lockTaken);
                        isDraining = false;
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(syncRoot);
                        }
                    }
                }
            }
        }

        // Standalone service mode, no management session: apply the persisted
        // trusted network settings and enable detection when they are active.
        private void ApplyStandaloneSettings()
        {
            TrustedWiredNetworkSetting[] trustedNetworks = ServiceSettings.Instance?.TrustedWiredNetworks;
            ServiceSettings settings = ServiceSettings.Instance;
            // Missing settings or a null list become an empty list; ToList gives the monitor its
            // own copy.
            List<TrustedWebServer> persistedServers = ((settings == null) ? null : settings.TrustedWebServers)?.ToList();
            if (persistedServers == null)
            {
                persistedServers = new List<TrustedWebServer>();
            }
            List<TrustedWebServer> webServers = persistedServers;
            // The enabled flag counts as false when the settings are missing.
            if (!NetworkPolicyChecks.PolicyChecks.HasActiveTrustedNetwork(trustedNetworks, webServers, ServiceSettings.Instance?.TrustedWiredNetworksEnabled ?? false))
            {
                Logger skipLogger = Log;
                skipLogger.Info($"Standalone trusted network: {trustedNetworks?.Length ?? 0} definitions and {webServers?.Count ?? 0} web servers persisted, detection stays off");
                return;
            }
            Logger applyLogger = Log;
            applyLogger.Info($"Standalone trusted network: applying {trustedNetworks?.Length ?? 0} definitions and {webServers?.Count ?? 0} web servers before sign-in");
            // The web servers and definitions are set before enabling, so detection starts with
            // both in place.
            trustedNetworkMonitor.SetTrustedWebServers(webServers);
            trustedNetworkMonitor.UpdateTrustedWiredSettings(trustedNetworks);
            trustedNetworkMonitor.SetEnabled(true);
            // The recheck runs on a thread-pool task so initialization does not wait for it; its
            // failures are logged inside RecheckNetwork.
            Task.Run(RecheckNetwork);
        }

        private void OnTrustedNetworkConnected(object sender, bool internetAccessPopup)
        {
            connectedListeners?.Invoke(sender, EventArgs.Empty);
            Log.Info("Trusted network connected");
            // If the policy check says always-on is disabled, a notification with the external
            // message is sent only when the pop-up flag is true. Otherwise the trusted message is
            // sent only when a session exists, and without a session nothing is shown.
            if (NetworkPolicyChecks.PolicyChecks.IsAlwaysOnDisabledForSession(deviceState, profileProvider?.Invoke()))
            {
                Log.Info($"Standalone trusted network: internet-access pop-up raised: {internetAccessPopup}");
                if (internetAccessPopup)
                {
                    GetUiCallbacks()?.OnNotificationToUser(NotificationResourceHelper.CreateUserNotification(NotificationMode.Statusbar, NotificationTitleKeys.TrustedNetworkTitle, NotificationMessageKeys.TrustedNetworkExternalMessage));
                }
            }
            else if (deviceState?.CurrentUserSession != null)
            {
                GetUiCallbacks()?.OnNotificationToUser(NotificationResourceHelper.CreateUserNotification(NotificationMode.Statusbar, NotificationTitleKeys.TrustedNetworkTitle, NotificationMessageKeys.TrustedNetworkTrustedMessage));
            }
            // The state is published after the listeners and the notification on every path.
            PublishTrustedState(true);
        }

        private void OnSwgStateChanged(object sender, bool disabledBecauseInTrusted)
        {
            // Without a session the handlers are not invoked; the flag records only that a change
            // happened, not its value, and OnSessionStarted asks the monitor again.
            if (deviceState?.CurrentUserSession == null)
            {
                lock (swgPendingLock)
                {
                    swgChangePending = true;
                }
                Log.Info($"Trusted network SWG change ({disabledBecauseInTrusted}) skipped: no session");
            }
            else
            {
                swgChangedHandlers?.Invoke(disabledBecauseInTrusted);
            }
            // The UI SWG state is pushed in both branches, session or not.
            GetUiCallbacks()?.OnSwgEnabledChanged(new SwgStateAndError
            {
                Enabled = deviceState.IsSwgEnabled,
                IsError = Troubleshooting.OnpForceSwgError()
            });
        }

        private void OnTrustedNetworkDisconnected(object sender, bool state)
        {
            disconnectedListeners?.Invoke(sender, EventArgs.Empty);
            // The state argument is not used; a disconnect always publishes false.
            PublishTrustedState(false);
        }

        Task SessionEvents.ISessionListener.OnSessionStarting(SettingsStorage.SettingsStore settings)
        {
            return Task.CompletedTask;
        }

        Task SessionEvents.ISessionListener.OnSessionStarted(SettingsStorage.SettingsStore settings)
        {
            // The flag is read and cleared under the lock, so only one session start re-applies
            // it.
            lock (swgPendingLock)
            {
                if (!swgChangePending)
                {
                    return Task.CompletedTask;
                }
                swgChangePending = false;
            }
            // Only the disabled case is re-sent, and always as true; if SWG is no longer disabled,
            // the handlers are not invoked.
            if (!trustedNetworkMonitor.IsSwgDisabled())
            {
                return Task.CompletedTask;
            }
            Log.Info("Trusted network SWG change (True) re-applied after session start");
            swgChangedHandlers?.Invoke(true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// A pending SWG flag set earlier stays set across session end.
        /// </summary>
        void SessionEvents.ISessionListener.OnSessionEnded(SettingsStorage.SettingsStore settings)
        {
        }

        static TrustedWiredNetworkService()
        {
            Log = LogManager.GetCurrentClassLogger();
        }

        // Re-run network detection on the standalone seed path.
        private void RecheckNetwork()
        {
            try
            {
                // The result is ignored; only exceptions matter here.
                trustedNetworkMonitor.RecheckNetworkEnvironment();
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Trusted network recheck after pre-sign-in seeding failed");
            }
        }

        /// <summary>
        /// The argument is passed on unchanged from the monitor's SWG event, or as true from
        /// OnSessionStarted.
        /// </summary>
        public delegate void TrustedNetworkChangedHandler(bool disabledBecauseInTrusted);
    }
}
