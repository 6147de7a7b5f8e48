/*
 * Provides an SDP service of type "wireguard" that creates a WireGuard key pair when constructed.
 * The Base64 public key is sent in the open request. The key pair becomes visible through
 * ClientPublicKey and ClientPrivateKey only after the base class reports an opened connection with
 * a non-null state. Close requests carry the given tag as the service id.
 */
using System;
using Zenrora.WireGuard.API;

namespace WireGuardService
{
    using Crypto.KeyAccess;
    using DorlaTor.Core.Sdp;
    using DorlaTor.Core.Sdp.Models;
    using DorlaTor.Core.Sdp.Services.Patterns;

    public class WireGuardSdpService : AService, IClientKeys, IAService
    {
        private string clientPublicKey;
        private string clientPrivateKey;
        /// <summary>
        /// The generated pair is kept apart from the exposed client keys until an open succeeds.
        /// </summary>
        private string generatedPublicKey;
        private string generatedPrivateKey;

        public override string ServiceType => "wireguard";

        public string ClientPublicKey
        {
            get => clientPublicKey;
            private set => clientPublicKey = value;
        }

        public string ClientPrivateKey
        {
            get => clientPrivateKey;
            private set => clientPrivateKey = value;
        }

        public WireGuardSdpService(SdpChannel sdpChannel, string networkId) : base(sdpChannel, networkId)
        {
            // The key pair must exist before any open request, because CreateOpenRequest reads
            // generatedPublicKey.
            GenerateKeypair();
        }

        protected override ConnectionRequest CreateOpenRequest()
        {
            // Only the public half of the generated pair is placed in the request.
            var wireguardConnectionRequest = new WireGuardConnectionRequest
            {
                MessageCode = SdpCode.WireGuardConnectionRequest, 
                NetworkId = NetworkId, 
                ClientPublicKey = generatedPublicKey
            };
            return wireguardConnectionRequest;
        }

        protected override ConnectionClose CreateCloseRequest(string tag)
        {
            return new ConnectionClose
            {
                MessageCode = SdpCode.WireGuardConnectionClose, 
                ServiceId = tag
            };
        }

        private void GenerateKeypair()
        {
            var wireGuardKeypair = WireGuardKeypair.Generate();
            // Stores the raw key bytes as Base64 text.
            generatedPrivateKey = Convert.ToBase64String(wireGuardKeypair.PrivateKey);
            generatedPublicKey = Convert.ToBase64String(wireGuardKeypair.PublicKey);
        }

        protected override void OnOpened(ServiceConnectionState service)
        {
            // A null state leaves the client keys unchanged, which means they stay null if no open
            // has succeeded yet.
            if (service != null)
            {
                ClientPrivateKey = generatedPrivateKey;
                ClientPublicKey = generatedPublicKey;
            }
            // The keys are assigned before the base call, so code that runs from base.OnOpened can
            // already read them.
            base.OnOpened(service);
        }
    }
}
