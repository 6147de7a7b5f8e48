/*
 * Relays three support-page flags from the global config to the UI callbacks, each with its own
 * subscription and a handler that calls the matching UI method. All subscriptions are made once in
 * the constructor inside one try block. Values reach the UI only when a subscription fires;
 * nothing is resent when the callback holder changes.
 */
using App.Ipc;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.SwgAlwaysOn;
using System;

namespace App.Support
{
    public class SupportBrandingFlagBridge
    {
        /// <summary>
        /// Flag values are passed to the UI unchanged, with no inversion between the flag and the
        /// UI call.
        /// </summary>
        private const string HideUserGuideFlagKey = "ffKey.agent.support.hide.user.guide";
        private const string HideLiveChatFlagKey = "ffKey.agent.support.hide.live.chat";
        private const string HidePhoneNumbersFlagKey = "ffKey.agent.support.hide.phone.numbers";

        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly GlobalConfigManager _globalConfigManager;
        private readonly IHolder<ISvcToUiCallbacks> _uiCallbacks;

        public SupportBrandingFlagBridge(GlobalConfigManager globalConfigManager, IHolder<ISvcToUiCallbacks> uiCallbacks)
        {
            _globalConfigManager = globalConfigManager;
            _uiCallbacks = uiCallbacks;
            InitializeFeatureFlagSubscriptions();
        }

        private void InitializeFeatureFlagSubscriptions()
        {
            try
            {
                // Inside the shared try, an exception from one call skips the subscriptions after
                // it, and the success log below runs only when all three succeed.
                _globalConfigManager.SubscribeToFeatureFlag(HideUserGuideFlagKey, OnUserGuideFeatureFlagChanged);
                _globalConfigManager.SubscribeToFeatureFlag(HideLiveChatFlagKey, OnLiveChatFeatureFlagChanged);
                _globalConfigManager.SubscribeToFeatureFlag(HidePhoneNumbersFlagKey, OnPhoneNumbersFeatureFlagChanged);
                _logger.Info("Support branding feature flag subscriptions initialized successfully");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to initialize support branding feature flag subscriptions");
            }
        }

        /// <summary>
        /// Logs first, then calls the UI; a missing holder value skips the call, and an exception
        /// is logged and swallowed so the subscription caller never sees it.
        /// </summary>
        private void OnUserGuideFeatureFlagChanged(bool newValue)
        {
            _logger.Info($"User guide feature flag '{HideUserGuideFlagKey}' changed to: {newValue}");
            try
            {
                _uiCallbacks?.GetValue()?.OnUserGuideSupportFlagChanged(newValue);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Failed to notify UI about user guide flag change: {newValue}");
            }
        }

        private void OnLiveChatFeatureFlagChanged(bool newValue)
        {
            _logger.Info($"Live chat feature flag '{HideLiveChatFlagKey}' changed to: {newValue}");
            try
            {
                // Each handler catches on its own, so a failure to notify one flag does not stop
                // notifications for the others.
                _uiCallbacks?.GetValue()?.OnLiveChatSupportFlagChanged(newValue);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Failed to notify UI about live chat flag change: {newValue}");
            }
        }

        private void OnPhoneNumbersFeatureFlagChanged(bool newValue)
        {
            _logger.Info($"Phone numbers feature flag '{HidePhoneNumbersFlagKey}' changed to: {newValue}");
            try
            {
                // A change arriving while no UI is registered is dropped, not kept for later.
                _uiCallbacks?.GetValue()?.OnPhoneNumbersSupportFlagChanged(newValue);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Failed to notify UI about phone numbers flag change: {newValue}");
            }
        }
    }
}
