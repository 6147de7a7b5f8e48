/*
 * Reads and replaces one user profile, plus a boolean-returning flag operation.
 */
using DorlaTor.Core.Ipc.Model;

namespace UserProfileContracts
{
    public interface IUserProfileStore
    {
        UserProfile GetUserProfile();

        void SetUserProfile(UserProfile profile);

        bool ApplyFlag(bool value);
    }
}
