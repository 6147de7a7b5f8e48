namespace ProfileSyncContracts
{
    /// <summary>
    /// Gives the profile of the signed-in user; null when none is loaded. UserProfileManager
    /// implements it.
    /// </summary>
    public interface IProfileSyncTarget
    {
        UserProfile GetCurrentUserProfile();
    }
}
