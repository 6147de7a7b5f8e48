using DorlaTor.Core.Sdp.Services.Patterns;

namespace ClientKeys;

/// <summary>
/// Exposes this client's key pair; the private key is secret material and should not end up in logs
/// or telemetry.
/// </summary>
public interface IClientKeys : IAService
{
    string ClientPublicKey { get; }
    string ClientPrivateKey { get; }
}
