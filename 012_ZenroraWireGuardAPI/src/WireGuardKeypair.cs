/*
 * Holds a 32-byte X25519 public and private key; Generate creates a fresh pair through the CNG
 * interop.
 */
using Zenrora.WireGuard.API.Native;

namespace Zenrora.WireGuard.API;

public sealed class WireGuardKeypair
{
    public required byte[] PublicKey { get; init; }

    public required byte[] PrivateKey { get; init; }

    public static WireGuardKeypair Generate()
    {
        (byte[] pubKey, byte[] privKey) = BCryptInterop.GenerateX25519Keypair();
        return new WireGuardKeypair { PublicKey = pubKey, PrivateKey = privKey };
    }
}
