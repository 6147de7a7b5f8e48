using System;
using System.Runtime.InteropServices;
using DorlaTor.Core.Ipc.Model;
using Newtonsoft.Json;

namespace Firefly
{
    /// <summary>
    /// The UI events callback handed to the native UI events manager: each event is a user
    /// notification in JSON, passed on to the callback SwgManager gives.
    /// </summary>
    [ComVisible(true)]
    internal class ManagerHandle : IFireflyHost
    {
        private readonly Action<UserNotification> userNotification;

        public ManagerHandle(Action<UserNotification> userNotification)
        {
            this.userNotification = userNotification;
        }

        public void ReceiveEvent([In][MarshalAs(UnmanagedType.LPStr)] string eventJson)
        {
            userNotification?.Invoke(JsonConvert.DeserializeObject<UserNotification>(eventJson));
        }
    }
}
