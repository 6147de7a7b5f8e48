/*
 * Forwards the statistics feature flag from the global config to the UI callbacks, both when the
 * flag changes and when a new UI callback target is registered. The constructor subscribes first
 * and then hooks the holder's changed event, so a UI that connects late gets the current state
 * computed from the flag list instead of waiting for the next flag change.
 */
using App.Ipc;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.SwgAlwaysOn;
using System;

namespace App.Statistics
{
    public class StatisticsPageFlagBridge
    {
        private const string StatisticsFlagKey = "ffKey.agent.statistics.enable";

        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly GlobalConfigManager _globalConfigManager;
        private readonly IHolder<ISvcToUiCallbacks> _uiCallbacks;

        public StatisticsPageFlagBridge(GlobalConfigManager globalConfigManager, IHolder<ISvcToUiCallbacks> uiCallbacks)
        {
            _globalConfigManager = globalConfigManager;
            _uiCallbacks = uiCallbacks;
            InitializeFeatureFlagSubscription();
            // Replay the latest state whenever the UI callbacks change, in case they
            // were registered after the initial global-config push.
            _uiCallbacks.AddChangedHandler(new EventHandler(OnUiCallbacksChanged));
        }

        private void OnUiCallbacksChanged(object sender, EventArgs e)
        {
            // The flag counts as on only when the current feature flag list contains the key; a
            // null at any level yields false.
            NotifyUiAboutFlagChange(_globalConfigManager?.GlobalConfig?.FeatureFlags?.Contains(StatisticsFlagKey) == true);
        }

        private void InitializeFeatureFlagSubscription()
        {
            try
            {
                // A failed subscription is logged rather than thrown, so construction completes
                // and the replay on callback change is still registered.
                _globalConfigManager.SubscribeToFeatureFlag(StatisticsFlagKey, OnFeatureFlagChanged);
                _logger.Info($"Statistics page feature flag subscription initialized successfully");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Failed to initialize the statistics page feature flag subscription");
            }
        }

        private void OnFeatureFlagChanged(bool newValue)
        {
            _logger.Info($"Statistics page feature flag '{StatisticsFlagKey}' changed to: {newValue}");
            // ! Notify UI to toggle statistics page visibility on flag change
            NotifyUiAboutFlagChange(newValue);
        }

        private void NotifyUiAboutFlagChange(bool newValue)
        {
            try
            {
                // With no UI attached the change is dropped, not queued; a throwing callback is
                // caught so the exception stays out of the subscription and the holder's event.
                _uiCallbacks?.GetValue()?.OnStatisticsPageFlagChanged(newValue);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Failed to notify UI about the statistics page flag change: {newValue}");
            }
        }
    }
}
