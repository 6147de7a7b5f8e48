/*
 * Declares storage for one user profile, with get, set, change validation and change-event
 * subscription.
 */
using System;
using DorlaTor.Core.Ipc.Model;

namespace UserProfiles;

public interface IProfileStore
{
    UserProfile GetProfile();

    void SetProfile(UserProfile profile);

    bool ValidateChange(bool value);

    void SubscribeProfileChanged(EventHandler handler);

    void UnsubscribeProfileChanged(EventHandler handler);
}
