using DorlaTor.Core.Sdp.Models;
using Newtonsoft.Json;
using NLog;
using System;
using System.Threading.Tasks;

namespace DorlaTor.Core.Sdp.Services.Patterns
{
    /// <summary>
    /// Opens and closes one service connection through the SDP channel: sends the open request the
    /// protocol builds and follows the SDP's service connection events for its network.
    /// </summary>
    public abstract class AService : IAService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly object _sync = new object();
        private bool _opening;

        protected AService(SdpChannel channel, string networkId)
        {
            Channel = channel;
            NetworkId = networkId;
            Channel.MessageReceived += OnChannelMessage;
        }

        protected SdpChannel Channel { get; }

        public abstract string ServiceType { get; }

        public string NetworkId { get; }

        /// <summary>
        /// The SDP's id of the open service connection; null while none is open.
        /// </summary>
        public string ServiceId { get; private set; }

        public bool CloseSdpServiceAfterOpening { get; set; }

        public event EventHandler<ServiceConnectionState> Opened;

        public event EventHandler<ServiceConnectionError> ClosedBySdpc;

        protected abstract ConnectionRequest CreateOpenRequest();

        protected abstract ConnectionClose CreateCloseRequest(string serviceId);

        /// <summary>
        /// Sends the open request; the outcome arrives through <see cref="Opened"/> or
        /// <see cref="ClosedBySdpc"/>. A public network's domain name is passed along.
        /// </summary>
        public async Task Open(string domainName)
        {
            var request = CreateOpenRequest();
            request.ServiceType ??= ServiceType;
            request.DomainName = domainName;
            lock (_sync)
            {
                _opening = true;
            }

            Log.Info($"Opening {ServiceType} service connection to {NetworkId}");
            await Send(request.MessageCode, request).ConfigureAwait(false);
        }

        /// <summary>
        /// A pending open is closed again as soon as the SDP opens it.
        /// </summary>
        public void CancelOpening()
        {
            lock (_sync)
            {
                if (_opening)
                {
                    CloseSdpServiceAfterOpening = true;
                }
            }
        }

        /// <summary>
        /// Asks the SDP to close the service connection (the open one when no id is given). With
        /// <paramref name="removeFromCache"/> the service is also dropped from
        /// <see cref="SdpServicesCache"/>, so the next open builds a new one.
        /// </summary>
        public void Close(string serviceId, bool removeFromCache)
        {
            serviceId ??= ServiceId;
            ServiceId = null;
            if (removeFromCache)
            {
                SdpServicesCache.RemoveService(NetworkId, this);
            }

            if (serviceId == null)
            {
                return;
            }

            var request = CreateCloseRequest(serviceId);
            Send(request.MessageCode, request).ContinueWith(
                t => Log.Warn(t.Exception, $"Closing service connection {serviceId} failed"),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        protected virtual void OnOpened(ServiceConnectionState state)
        {
            Opened?.Invoke(this, state);
        }

        private async Task Send(SdpCode code, object content)
        {
            var session = Channel.Session ?? throw new InvalidOperationException("The SDP channel has no session");
            await session.SendAsync(new Message(code, JsonConvert.SerializeObject(content))).ConfigureAwait(false);
        }

        private void OnChannelMessage(object sender, Message message)
        {
            try
            {
                if (message.Code == SdpCode.ServiceConnection_onUpdate)
                {
                    OnServiceConnectionUpdate(ServiceConnectionState.GetFromJson(message.ContentString));
                }
                else if (message.Code == SdpCode.ServiceConnection_onError)
                {
                    OnServiceConnectionError(message.GetContent<ServiceConnectionError>());
                }
            }
            catch (Exception e)
            {
                Log.Error(e, $"Handling {message.Code} for {ServiceType} {NetworkId} failed");
            }
        }

        private bool IsMine(string networkId, string serviceType)
        {
            return networkId == NetworkId
                   && (string.IsNullOrEmpty(serviceType) || string.Equals(serviceType, ServiceType, StringComparison.OrdinalIgnoreCase));
        }

        private void OnServiceConnectionUpdate(ServiceConnectionState state)
        {
            if (state == null || !IsMine(state.NetworkId, state.ServiceType))
            {
                return;
            }

            bool wasOpening;
            lock (_sync)
            {
                wasOpening = _opening;
                if (state.State != ServiceConnectionState.Codes.Opening)
                {
                    _opening = false;
                }
            }

            if (state.State == ServiceConnectionState.Codes.Open && wasOpening)
            {
                ServiceId = state.ServiceId;
                if (CloseSdpServiceAfterOpening)
                {
                    Log.Info($"{ServiceType} service connection to {NetworkId} opened after its open was cancelled, closing it");
                    Close(state.ServiceId, false);
                    return;
                }

                OnOpened(state);
            }
            else if (state.State == ServiceConnectionState.Codes.Closed && (wasOpening || ServiceId == state.ServiceId))
            {
                ServiceId = null;
                ClosedBySdpc?.Invoke(this, new ServiceConnectionError
                {
                    NetworkId = state.NetworkId,
                    ServiceType = state.ServiceType,
                    Message = state.CloseReason.ToString(),
                });
            }
        }

        private void OnServiceConnectionError(ServiceConnectionError error)
        {
            if (error == null || !IsMine(error.NetworkId, error.ServiceType))
            {
                return;
            }

            lock (_sync)
            {
                _opening = false;
            }

            ServiceId = null;
            ClosedBySdpc?.Invoke(this, error);
        }
    }
}
