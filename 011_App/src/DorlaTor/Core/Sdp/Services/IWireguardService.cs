namespace DorlaTor.Core.Sdp.Services
{
    /// <summary>
    /// Gives access to the client key pair used by the WireGuard protocol.
    /// </summary>
    public interface IWireguardService : DorlaTor.Core.Sdp.Services.Patterns.IAService
    {
        string ClientPublicKey { get; }
        string ClientPrivateKey { get; }
    }
}
