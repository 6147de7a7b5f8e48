using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.NamedPipesIpc;

namespace UserProfileHost
{
    /// <summary>
    /// Sends the profile callbacks to every connected client that subscribed to IUserProfileCallback.
    /// </summary>
    public class UserProfileCallbackSender : IUserProfileCallback
    {
        private readonly IServerCallInvoker _callInvoker;

        public UserProfileCallbackSender(IServerCallInvoker callInvoker)
        {
            _callInvoker = callInvoker;
        }

        public void OnUserProfileChanged(OnUserProfileChangedArgs args)
        {
            _callInvoker.BroadcastCallback(typeof(IUserProfileCallback), nameof(IUserProfileCallback.OnUserProfileChanged), args);
        }
    }
}
