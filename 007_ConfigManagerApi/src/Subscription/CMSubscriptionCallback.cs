using System;
using Newtonsoft.Json;

using ConfigManagerApi.Constants;
using ConfigManagerApi.Interfaces.Subscription;
using ConfigManagerApi.Internal.Constants;
using ConfigManagerApi.Model;

namespace ConfigManagerApi.Subscription
{
    /// <summary>
    /// Implementation of the ICMConfigurationSubscriptionCallback interface.
    /// </summary>
    public class CMSubscriptionCallback : ICMConfigurationSubscriptionCallback
    {
        /// <summary>
        /// Delegate for subscription event notifications.
        /// </summary>
        /// <param name="configSource">The configuration source which triggered the event</param>
        /// <param name="subscriptionType">The subscription type.</param>
        public delegate void OnConfigurationNotificationDelegate(CMConfigurationSource configSource, CMSubscriptionType subscriptionType);

        /// <summary>
        /// Delegate for debug log messages (avoids tight coupling with logging infrastructure).
        /// </summary>
        /// <param name="severity">Log severity level.</param>
        /// <param name="message">The log message.</param>
        public delegate void OnDebugLogMessageDelegate(DebugLogSeverity severity, string message);
        
        /// <summary>
        /// Event fired when a subscription event occurs.
        /// </summary>
        public event OnConfigurationNotificationDelegate? OnConfigurationNotification;

        /// <summary>
        /// Null is allowed. Translation and notification failures are then silently dropped.
        /// </summary>
        private readonly OnDebugLogMessageDelegate? _onDebugLogMessage;

        /// <summary>
        /// Initializes a new instance of the CMSubscriptionCallback class.
        /// </summary>
        /// <param name="onDebugLogMessage">Optional callback for debug log messages.</param>
        public CMSubscriptionCallback(OnDebugLogMessageDelegate? onDebugLogMessage = null)
        {
            // The log delegate is fixed at construction. Notification handlers are attached
            // afterwards through the event.
            _onDebugLogMessage = onDebugLogMessage;
        }

        /// <summary>
        /// Handles configuration notification from the library.
        /// </summary>
        /// <param name="configId">Configuration ID.</param>
        /// <param name="eventType">Subscription event type.</param>
        void ICMConfigurationSubscriptionCallback.onConfigurationNotification(ref Guid configId, ref Guid eventType)
        {
            // No exception is allowed to cross back into the native caller. Every failure,
            // including one from a subscriber, is only reported through the debug log delegate.
            try
            {
                CMConfigurationSource? configSource = CMConfigurations.GetSource(configId);
                if (configSource == null)
                {
                    // Unknown GUIDs are turned into exceptions only so that the catch below logs
                    // them in one place. They never reach native code.
                    throw new System.Runtime.InteropServices.COMException($"Unknown configuration ID received. Config ID: {configId}", CMResults.CM_E_INVALID_PARAMETER);
                }

                CMSubscriptionType? subscriptionType = CMSubscriptionTypes.GetSubscriptionType(eventType);
                if (subscriptionType == null)
                {
                    throw new System.Runtime.InteropServices.COMException($"Unknown subscription type received. Event type: {eventType}", CMResults.CM_E_INVALID_PARAMETER);
                }

                // Runs on the native thread that delivered the notification, and synchronously, so
                // a slow subscriber holds up that thread.
                OnConfigurationNotification?.Invoke(configSource.Value, subscriptionType.Value);
            }
            catch (Exception ex)
            {
                _onDebugLogMessage?.Invoke(DebugLogSeverity.Error, $"CMSubscriptionCallback.onConfigurationNotification failed: {ex.Message}");
            }
        }
    }
}
