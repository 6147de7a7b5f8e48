/*
 * Bundles the user config manager, the profile settings and the event reporter that state handlers
 * need, and hands each one back unchanged through a getter.
 */
#pragma warning disable MD002
using DorlaTor.Core.SwgAlwaysOn;
using ProfileSync;
using DorlaTor.Agent.Analytics;

namespace Sessions.Context
{
    public class SessionContext
    {
        private readonly UserConfigManager userConfigManager;
        private readonly UserProfileManager settings;
        private readonly YarkonEventReporter eventReporter;

        /// <summary>
        /// The arguments are stored without checks, so a null value only shows up when a handler
        /// first uses that service.
        /// </summary>
        public SessionContext(UserConfigManager userConfigManager, UserProfileManager settings, YarkonEventReporter eventReporter)
        {
            this.userConfigManager = userConfigManager;
            this.settings = settings;
            this.eventReporter = eventReporter;
        }

        public UserConfigManager GetUserConfigManager()
        {
            return userConfigManager;
        }
        public UserProfileManager GetSettings()
        {
            return settings;
        }

        public YarkonEventReporter GetReporter()
        {
            return eventReporter;
        }
    }
}
