/*
 * Declares reading and replacing a user profile, subscribing and unsubscribing change handlers,
 * and a refresh whose two flags default to false.
 */
using DorlaTor.Core.Ipc.Model;
using System;

namespace UserProfileContracts
{
    public interface IUiToSvcCallbacks
    {
        UserProfile GetUserProfile();
        void SetUserProfile(UserProfile userProfile);
        void AddProfileChanged(EventHandler handler);
        void RemoveProfileChanged(EventHandler handler);
        void RefreshProfile(bool isEnabled = false, bool isConfigured = false);
    }
}
