/*
 * Opens and closes a WireGuard-type service over the Sdp channel, with one keypair generated per
 * instance at construction. The public half goes out in the open request. Both halves are exposed
 * through ClientPublicKey and ClientPrivateKey only after the base class reports a non-null opened
 * state, and they stay null until then.
 */
namespace Sdp.WireGuard;

public class WireGuardService : DorlaTor.Core.Sdp.Services.Patterns.AService,
    ITunnelKeyHandler
{
    private string clientPublicKey;
    private string clientPrivateKey;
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

    public WireGuardService(DorlaTor.Core.Sdp.SdpChannel channel, string networkId) : base(channel, networkId)
    {
        GenerateKeypair();
    }

    protected override DorlaTor.Core.Sdp.Models.ConnectionRequest CreateOpenRequest()
    {
        return new DorlaTor.Core.Sdp.Models.WireGuardConnectionRequest
        {
            MessageCode = DorlaTor.Core.Sdp.SdpCode.WireGuardOpen,
            NetworkId = NetworkId,
            ClientPublicKey = generatedPublicKey
        };
    }

    protected override DorlaTor.Core.Sdp.Models.ConnectionClose CreateCloseRequest(string serviceId)
    {
        return new DorlaTor.Core.Sdp.Models.ConnectionClose
        {
            MessageCode = DorlaTor.Core.Sdp.SdpCode.WireGuardClose,
            ServiceId = serviceId
        };
    }

    private void GenerateKeypair()
    {
        WgHost.Tunnel.Keypair keypair = WgHost.Tunnel.Keypair.Generate();
        // TrimEnd drops any trailing whitespace, such as a newline, so the stored keys are bare
        // strings.
        generatedPrivateKey = keypair.Private.TrimEnd();
        generatedPublicKey = keypair.Public.TrimEnd();
    }

    protected override void OnOpened(DorlaTor.Core.Sdp.Models.ServiceConnectionState state)
    {
        // A null state leaves the exposed keys as they were, which is null until an open succeeds.
        if (state != null)
        {
            ClientPrivateKey = generatedPrivateKey;
            ClientPublicKey = generatedPublicKey;
        }
        base.OnOpened(state);
    }
}
