/*
 * Service exposing the client's public and private keys as read-only strings.
 */
using DorlaTor.Core.Sdp.Services.Patterns;

namespace Crypto.KeyAccess;

public interface IClientKeys : IAService
{
    string ClientPublicKey { get; }

    string ClientPrivateKey { get; }
}
