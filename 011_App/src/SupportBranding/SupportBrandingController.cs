using System;
using NLog;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.SwgAlwaysOn;

namespace SupportBranding
{
    /// <summary>
    /// Handles support branding feature flag changes and forwards them to the UI
    /// </summary>
    public class SupportBrandingController
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const string UserGuideSupportHide = "ffKey.agent.support.hide.user.guide";
        private const string LiveChatSupportHide = "ffKey.agent.support.hide.live.chat";
        private const string PhoneNumbersSupportHide = "ffKey.agent.support.hide.phone.numbers";

        private readonly GlobalConfigManager _globalConfigManager;
        private readonly CallbackHolder<ISvcToUiCallbacks> _callbacks;

        public SupportBrandingController(
            GlobalConfigManager globalConfigManager,
            CallbackHolder<ISvcToUiCallbacks> callbacks)
        {
            _globalConfigManager = globalConfigManager;
            _callbacks = callbacks;
            
            // Subscribing from the constructor means flag changes can arrive as soon as
            // construction finishes.
            InitializeFeatureFlagSubscriptions();
        }

        /// <summary>
        /// Initializes support branding feature flag subscriptions and forwards changes directly to UI
        /// </summary>
        private void InitializeFeatureFlagSubscriptions()
        {
            // One try covers all three subscriptions, so if one fails, the ones after it are not
            // registered. The error is logged and not rethrown.
            try
            {
                _globalConfigManager.SubscribeToFeatureFlag(
                    UserGuideSupportHide,
                    OnUserGuideSupportFlagChanged);

                _globalConfigManager.SubscribeToFeatureFlag(
                    LiveChatSupportHide,
                    OnLiveChatSupportFlagChanged);

                _globalConfigManager.SubscribeToFeatureFlag(
                    PhoneNumbersSupportHide,
                    OnPhoneNumbersSupportFlagChanged);

                Logger.Info("Support branding feature flag subscriptions initialized successfully");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to initialize support branding feature flag subscriptions");
            }
        }

        /// <summary>
        /// Handles changes to user guide support feature flag and forwards directly to UI
        /// </summary>
        /// <param name="hideUserGuide">True to hide user guide, false to show it</param>
        private void OnUserGuideSupportFlagChanged(bool hideUserGuide)
        {
            Logger.Info($"User guide feature flag '{UserGuideSupportHide}' changed to: {hideUserGuide}");
            
            try
            {
                // When no UI callback is attached, the change is only logged and then dropped. It
                // is not kept for a UI that connects later.
                _callbacks?.Callback?.OnUserGuideSupportFlagChanged(hideUserGuide);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to notify UI about user guide flag change: {hideUserGuide}");
            }
        }

        /// <summary>
        /// Handles changes to live chat support feature flag and forwards directly to UI
        /// </summary>
        /// <param name="hideLiveChat">True to hide live chat, false to show it</param>
        private void OnLiveChatSupportFlagChanged(bool hideLiveChat)
        {
            Logger.Info($"Live chat feature flag '{LiveChatSupportHide}' changed to: {hideLiveChat}");
            
            try
            {
                // Same null handling as the user guide flag. With no callback attached, the change
                // is logged and dropped.
                _callbacks?.Callback?.OnLiveChatSupportFlagChanged(hideLiveChat);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to notify UI about live chat flag change: {hideLiveChat}");
            }
        }

        /// <summary>
        /// Handles changes to phone numbers support feature flag and forwards directly to UI
        /// </summary>
        /// <param name="hidePhoneNumbers">True to hide phone numbers, false to show them</param>
        private void OnPhoneNumbersSupportFlagChanged(bool hidePhoneNumbers)
        {
            Logger.Info($"Phone numbers feature flag '{PhoneNumbersSupportHide}' changed to: {hidePhoneNumbers}");
            
            try
            {
                // Same null handling as the other flags. The exception is caught here so one bad
                // callback cannot break the other subscriptions.
                _callbacks?.Callback?.OnPhoneNumbersSupportFlagChanged(hidePhoneNumbers);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to notify UI about phone numbers flag change: {hidePhoneNumbers}");
            }
        }
    }
}
