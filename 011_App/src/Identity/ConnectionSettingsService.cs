using ProfileSync;

namespace Identity
{
    /// <summary>
    /// The signed-in user's connection settings: the user profile that the profile manager holds.
    /// </summary>
    public class ConnectionSettingsService
    {
        private readonly UserProfileManager userProfileManager;

        public ConnectionSettingsService(UserProfileManager userProfileManager)
        {
            this.userProfileManager = userProfileManager;
        }

        public UserProfile GetUserProfile() => userProfileManager.GetCurrentUserProfile();
    }
}
