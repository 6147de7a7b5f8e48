using System.Collections.Generic;
using System.Linq;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;
using DeviceState;

namespace NetworkPolicyChecks
{
    /// <summary>
    /// Policy predicates for always-on and trusted network settings.
    /// </summary>
    internal static class PolicyChecks
    {
        /// <summary>
        /// True when a user session exists and the profile explicitly turns always-on off.
        /// </summary>
        internal static bool IsAlwaysOnDisabledForSession(IDeviceContextState deviceContext, UserProfile userProfile)
        {
            // A null context counts as no session, and without a session the opt-out does not
            // apply.
            if (deviceContext?.CurrentUserSession == null)
            {
                return false;
            }

            if (userProfile == null)
            {
                return false;
            }

            // A null flag means unset, not opted out, so only a stored false returns true.
            return userProfile.AlwaysOnEnabled?.Value == false;
        }

        /// <summary>
        /// True when the feature is on and at least one trusted wired setting
        /// or trusted web server is enabled.
        /// </summary>
        internal static bool HasActiveTrustedNetwork(TrustedWiredNetworkSetting[] wiredSettings, List<TrustedWebServer> webServers, bool trustedNetworksEnabled)
        {
            // The feature switch overrides every individual setting, enabled or not.
            if (!trustedNetworksEnabled)
            {
                return false;
            }

            // Null entries in either collection count as disabled instead of throwing, and a null
            // collection counts as empty.
            if (wiredSettings != null && wiredSettings.Any(definition => definition?.Enabled ?? false))
            {
                return true;
            }

            if (webServers == null)
            {
                return false;
            }

            return webServers.Any(webServer => webServer?.IsEnabled ?? false);
        }
    }
}
