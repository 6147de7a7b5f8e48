/*
 * Opens WireGuard connections over an SDP channel, sending a freshly generated client public key
 * in the open request. The key pair is staged in the "new" fields at construction. It is copied to
 * the exposed ClientPublicKey and ClientPrivateKey only once OnOpened gets a non-null state, so
 * those stay null until a connection opens.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using WgHost.Tunnel;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Sdp.Services.Patterns;
namespace DorlaTor.Core.Sdp.Services
{
    public class WireguardService : AService, IWireguardService
    {
        private string _newClientPublicKey;
        private string _newClientPrivateKey;
        private string _clientPublicKey;
        private string _clientPrivateKey;

        public override string ServiceType => "wireguard";

        public string ClientPublicKey => _clientPublicKey;
        public string ClientPrivateKey => _clientPrivateKey;

        public WireguardService(SdpChannel channel, string networkId) : base(channel, networkId)
        {
            GenerateNewKeys();
        }

        protected override ConnectionRequest CreateOpenRequest()
        {
            var request = new WireGuardConnectionRequest();
            request.MessageCode = SdpCode.OpenConnectionMessageCode;
            request.NetworkId = this.NetworkId;
            request.ClientPublicKey = this._newClientPublicKey;
            return request;
        }

        protected override ConnectionClose CreateCloseRequest(string serviceId)
        {
            return new ConnectionClose()
            {
                MessageCode = SdpCode.CloseConnectionMessageCode,
                ServiceId = serviceId
            };
        }

        /// <summary>
        /// Called only from the constructor, so each instance uses a single key pair. TrimEnd
        /// strips trailing whitespace from the generated strings.
        /// </summary>
        private void GenerateNewKeys()
        {
            var keyPair = Keypair.Generate();
            _newClientPrivateKey = keyPair.Private.TrimEnd();
            _newClientPublicKey = keyPair.Public.TrimEnd();
        }

        protected override void OnOpened(ServiceConnectionState state)
        {
            // A null state leaves any previously promoted keys unchanged, but the base handler
            // still runs.
            if (state != null)
            {
                _clientPrivateKey = _newClientPrivateKey;
                _clientPublicKey = _newClientPublicKey;
            }

            base.OnOpened(state);
        }
    }
}
