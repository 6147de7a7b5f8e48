using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;

namespace DorlaTor.Core.NamedPipesIpc.Proxies
{
    /// <summary>
    /// Client of IUserProfileSvc: each call goes to the service over the call invoker's pipe.
    /// </summary>
    public class UserProfileSvcClient : IUserProfileSvc
    {
        private readonly IClientCallInvoker callInvoker;

        public UserProfileSvcClient(IClientCallInvoker callInvoker)
        {
            this.callInvoker = callInvoker;
        }

        public Task<UserProfile> LoadProfile(LoadProfileArgs args)
        {
            return callInvoker.ExecuteCallAsync<UserProfile>(typeof(IUserProfileSvc), nameof(LoadProfile), args);
        }

        public Task<UserProfile> GetUserProfile()
        {
            return callInvoker.ExecuteCallAsync<UserProfile>(typeof(IUserProfileSvc), nameof(GetUserProfile));
        }

        public Task UpdateUserProfile(UserProfile profile)
        {
            return callInvoker.ExecuteCallAsync(typeof(IUserProfileSvc), nameof(UpdateUserProfile), profile);
        }
    }
}
