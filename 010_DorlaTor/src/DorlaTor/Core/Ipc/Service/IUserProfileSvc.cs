using DorlaTor.Core.Ipc.Model;
using System.Threading.Tasks;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// User profile of the signed-in user.
/// </summary>
public interface IUserProfileSvc
{
    Task<UserProfile> LoadProfile(LoadProfileArgs args);

    Task<UserProfile> GetUserProfile();

    Task UpdateUserProfile(UserProfile profile);
}
