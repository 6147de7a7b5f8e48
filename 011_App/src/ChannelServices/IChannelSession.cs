/*
 * Declares a disposable channel session. Callers register and remove handlers for state changes
 * and channel info events, configure the session from a string, then open, ping, reconnect,
 * restore or close it asynchronously with a success flag. They can also select a channel by name
 * and read its state and channel ids.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using sdpv2.api.constants;

#pragma warning disable CS1591
#pragma warning disable IDE1006 // Naming Styles
#pragma warning disable 67

namespace ChannelServices
{
    public interface IChannelSession : IDisposable
    {
        void SubscribeChannelState(EventHandler<ChannelState> handler);
        void UnsubscribeChannelState(EventHandler<ChannelState> handler);
        void SubscribeChannelEvent(EventHandler<ChannelInfoEventArgs> handler);
        void UnsubscribeChannelEvent(EventHandler<ChannelInfoEventArgs> handler);
        List<Guid> GetChannelIds();
        bool GetIsOpen();
        void SetIsOpen(bool isOpen);
        Task Configure(string configuration);
        Task<bool> OpenAsync();
        Task<bool> Reconnect();
        Task<bool> CloseAsync();
        Task<bool> PingAsync();
        Task<bool> RestoreAsync();
        void SelectChannel(string channel);
        ChannelState GetState();
    }
}
