/*
 * Switches the service to a new environment in a fixed order. UpdateEnvironment snapshots the
 * current environment, closes the optional SDPv1 channel, and commits the new value to the static
 * configuration and the identity. It then reconnects Yarkon and starts the SDPv2 channel. A UI
 * callback fires on a worker task only when the committed value really changed. The teardown,
 * reconnect and notify steps each catch and log their own exceptions, so one failing step does not
 * stop the later ones or fault the caller's await.
 */
namespace EnvironmentSwitching {
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using NLog;
    using DorlaTor.Core;
    using DorlaTor.Core.Ipc.Client;
    using DorlaTor.Core.Sdp;
    using App.Ipc;
    using ChannelManagement;
    using Environment.Updates;
    using DorlaTor.Agent.Analytics;

    /// <summary>
    /// Switches the service between environments and notifies the UI of the change.
    /// </summary>
    public sealed class EnvironmentSwitcher : IEnvironmentUpdater {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly YarkonEventReporter yarkonReporter;
        private readonly IChannelManager sdpV2Manager;
        private readonly DorlaTor.Core.Configuration.ConfigurationManager configurationManager;
        private readonly IHolder<ISvcToUiCallbacks> clientCallbackProvider;
        private readonly Lazy<ISdpChannel<SdpChannelState>> sdpChannel;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvironmentSwitcher"/> class.
        /// </summary>
        /// <param name="yarkonReporter">Yarkon reporter instance.</param>
        /// <param name="sdpV2Manager">Sdpv2 manager instance.</param>
        /// <param name="configurationManager">Config manager instance.</param>
        /// <param name="clientCallbackProvider">IPC callback for the UI notification.</param>
        /// <param name="sdpChannel">SDPv1 channel instance.</param>
        public EnvironmentSwitcher(
            YarkonEventReporter yarkonReporter,
            IChannelManager sdpV2Manager,
            DorlaTor.Core.Configuration.ConfigurationManager configurationManager,
            IHolder<ISvcToUiCallbacks> clientCallbackProvider,
            Lazy<ISdpChannel<SdpChannelState>> sdpChannel = null) {
            this.yarkonReporter = yarkonReporter ?? throw new ArgumentNullException(nameof(yarkonReporter));
            this.sdpV2Manager = sdpV2Manager ?? throw new ArgumentNullException(nameof(sdpV2Manager));
            this.configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
            this.clientCallbackProvider = clientCallbackProvider ?? throw new ArgumentNullException(nameof(clientCallbackProvider));
            // Unlike the other dependencies this one may be null; CloseSdpv1Async then skips the
            // close.
            this.sdpChannel = sdpChannel;
        }

        /// <summary>
        /// Gets the current environment.
        /// </summary>
        public string GetUpdateStatus => ConfigurationManager.CurrentEnvironment;

        /// <summary>
        /// Switches environment to the specified value.
        /// </summary>
        /// <param name="env">Environment value.</param>
        /// <returns>Async task.</returns>
        public async Task UpdateEnvironment(string env) {
            // Taken before any change so ReportEnvironmentChange can compare the old and new
            // values.
            var previous = ConfigurationManager.SnapshotEnvironment();

            // An environment that fails this check is still written to the configuration. It gets
            // no channel close, identity update, UI report or reconnect.
            if (!ConfigurationManager.IsEnvironmentValid(env)) {
                Log.Warn($"Environment {env} is not allowed; skipping the SDPv1 teardown");
                ConfigurationManager.UpdateEnvironment(env);
                return;
            }

            // Runs before the new value is committed, so the old channel is closed while the old
            // environment is still current. Its failures are swallowed, so the switch proceeds
            // regardless.
            await CloseSdpv1Async().ConfigureAwait(false);

            ConfigurationManager.UpdateEnvironment(env);
            Log.Info($"phase[1/3 of identity] - environment switch - setting environment: {ConfigurationManager.CurrentEnvironment}");
            // Reads back CurrentEnvironment rather than env, so the identity gets whatever value
            // UpdateEnvironment stored.
            this.configurationManager.Identity.setEnvironment(ConfigurationManager.CurrentEnvironment);
            ReportEnvironmentChange(previous, env);

            // Caught separately from the SDPv2 start so a Yarkon failure does not skip it.
            try {
                this.yarkonReporter.ReconnectYarkonChannel();
            } catch (Exception ex) {
                Log.Warn(ex, "Yarkon environment refresh failed during env switch; leaving it to Yarkon's own initialization");
            }

            try {
                // Exceptions here are logged, not rethrown, so the returned task completes even if
                // SDPv2 fails to connect.
                await this.sdpV2Manager.StartChannelAsync().ConfigureAwait(false);
            } catch (Exception ex) {
                Log.Error(ex, "sdpv2 connection failed during env switch");
            }
        }

        /// <summary>
        /// Reports environment change to the UI.
        /// </summary>
        /// <param name="previous">Previous env value.</param>
        /// <param name="next">New env value.</param>
        private void ReportEnvironmentChange(string previous, string next) {
            // Notifies only when the stored environment now equals next and next differs from
            // previous, both compared ignoring case. For example, previous "prod" and next "PROD"
            // count as no change and send nothing.
            if (!string.Equals(ConfigurationManager.SnapshotEnvironment(), next, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(previous, next, StringComparison.OrdinalIgnoreCase)) {
                return;
            }

            Log.Info($"Environment changed {previous} -> {next}");

            // Not awaited, so the callback runs on the thread pool and a slow UI cannot delay the
            // switch. NotifyUiOfEnvironmentChange catches every exception, so this task never
            // faults.
            Task.Run(NotifyUiOfEnvironmentChange);
        }

        /// <summary>
        /// Notifies the UI of environment change.
        /// </summary>
        private void NotifyUiOfEnvironmentChange() {
            try {
                var callbacks = this.clientCallbackProvider.GetValue();
                // A null holder value means no UI client is connected; that is logged and treated
                // as success.
                if (callbacks == null) {
                    Log.Info("No UI attached for the environment change; it re-reads at process start");
                    return;
                }

                callbacks.OnEnvironmentChanged();
                Log.Info("Notified the UI of the environment change");
            } catch (Exception ex) {
                Log.Error(ex, "Failed to notify the UI of the environment change");
            }
        }

        /// <summary>
        /// Closes the SDPv1 channel before the environment switch.
        /// </summary>
        /// <returns>Async task.</returns>
        private async Task CloseSdpv1Async() {
            try {
                // Reading Value creates the channel if the Lazy has not been evaluated yet. A null
                // Lazy or a null value means there is nothing to close.
                var channel = sdpChannel?.Value;
                if (channel != null) {
                    // With CancellationToken.None the close cannot be cancelled, so the switch
                    // waits until it finishes or throws.
                    await channel.CloseForEnvSwitchAsync(CancellationToken.None).ConfigureAwait(false);
                }
            } catch (Exception ex) {
                Log.Error(ex, "Failed to close the SDPv1 channel before the env switch; committing anyway");
            }
        }
    }
}
