/*
 * Declares a disposable channel client that raises events for state changes and received messages.
 * Callers configure it from a string and select channels by string id. Connecting, reconnecting,
 * disconnecting, suspending and resuming are asynchronous and each yields a bool.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ChannelClients {
    
    public interface IChannelClient : IDisposable {
        event EventHandler<sdpv2.api.constants.ChannelState> StateChanged;
        event EventHandler<ChannelInfo.ChannelInfoEventArgs> MessageReceived;
        System.Collections.Generic.List<global::System.Guid> GetChannelIds();
        bool IsEnabled { get; set; }
        Task Configure(string configuration);
        Task<bool> ConnectAsync();
        Task<bool> Reconnect();
        Task<bool> DisconnectAsync();
        Task<bool> SuspendAsync();
        Task<bool> ResumeAsync();
        void SelectChannel(string channelId);
    }
}
