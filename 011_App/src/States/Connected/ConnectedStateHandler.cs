/*
 * Handles the Connected state. It takes userId and tenantId from the message, writes them into the
 * current user profile and saves the profile, then gives the reporter the user identity. The
 * completion callback runs last, so a throw at any step leaves Connected unreported.
 */
#pragma warning disable MD002
using System;
using System.Collections.Generic;
using NLog;

namespace StateHandlers.Connected
{
    public class ConnectedStateHandler : StateHandlers.Base.StateHandlerBase
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        public ConnectedStateHandler(Sessions.Context.SessionContext serviceRegistry, Action onConnectedCallback) : base(serviceRegistry, onConnectedCallback)
        {
        }

        public override void Write(Newtonsoft.Json.Linq.JObject data = null)
        {
            Log.Info("SDPv2 Connected.");

            // A null payload throws ArgumentNullException before any setting is changed.
            ValidateData(data);

            var userId = GetUserId(data);
            var tenantId = GetTenantId(data);
            // The profile is saved before the reporter is set up, so if the reporter step throws,
            // the saved ids remain in place.
            UpdateSettings(userId, tenantId);
            InitializeReporter(userId);

            completed.Invoke();
        }

        private void ValidateData(Newtonsoft.Json.Linq.JObject data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data), "The data parameter cannot be null.");
            }
        }

        private string GetUserId(Newtonsoft.Json.Linq.JObject data)
        {
            // Both keys are required. For a payload with userId u1 and tenantId t1, the profile
            // gets u1 and t1; a missing key throws KeyNotFoundException.
            if (!data.TryGetValue("userId", out var userIdToken))
            {
                throw new KeyNotFoundException("The userId key was not found in the data parameter.");
            }

            return userIdToken.ToString();
        }

        private string GetTenantId(Newtonsoft.Json.Linq.JObject data)
        {
            if (!data.TryGetValue("tenantId", out var tenantIdToken))
            {
                throw new KeyNotFoundException("The tenantId key was not found in the data parameter.");
            }

            return tenantIdToken.ToString();
        }

        private void UpdateSettings(string userId, string tenantId)
        {
            Log.Trace($"Updating settings with userId: {userId} and tenantId: {tenantId}");

            var settingsProvider = Context.GetSettings();

            settingsProvider.GetCurrentUserProfile().UserID = userId;
            settingsProvider.GetCurrentUserProfile().TenantId = tenantId;

            settingsProvider.SaveSettings2(true, false);

            Log.Trace("Settings updated successfully.");
        }

        private void InitializeReporter(string userId)
        {
            Log.Trace($"Initializing Yarkon reporter.");

            var eventReporter = Context.GetReporter();
            var userConfigManager = Context.GetUserConfigManager();
            // The tenant and device come from the user config, not from the message; only the user
            // id is taken from the payload.
            eventReporter.SetUserIdentity(userConfigManager.UserConfig.TenantId, userId, userConfigManager.UserConfig.DeviceId);
            Log.Trace($"Yarkon reporter initialized successfully.");
        }
    }
}
