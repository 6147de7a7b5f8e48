/*
 * Generates an X25519 keypair with Windows CNG. It opens the ECDH algorithm provider, sets its
 * curve to Curve25519, then generates and finalizes a key. It exports the public and private blobs
 * and keeps 32 bytes from each. Both handles start at zero, so the finally block releases only
 * what was actually opened: the key first and the provider last. Each key is copied out of its
 * blob and the full blob is then zeroed, and any nonzero NTSTATUS becomes a
 * CryptographicException.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Zenrora.WireGuard.API.Native;

/// <summary>
/// P/Invoke wrappers for X25519 keypair generation through bcrypt.dll.
/// </summary>
internal static class BCryptInterop
{
    private const string BcryptDll = "bcrypt.dll";
    private const string EcdhAlgorithm = "ECDH";
    private const string EccCurveName = "ECCCurveName";
    private const string Curve25519 = "Curve25519";
    private const string EccPublicBlob = "ECCPUBLICBLOB";
    private const string EccPrivateBlob = "ECCPRIVATEBLOB";
    /// <summary>
    /// Size of the BCRYPT_ECCKEY_BLOB header, a magic value and a key length as two 32-bit fields,
    /// which comes before the key coordinates in both exported blobs.
    /// </summary>
    private const int EccKeyBlobHeaderSize = 8;
    private const int KeyLength = 32;
    private const uint StatusSuccess = 0;

    /// <summary>
    /// Key length handed to BCryptGenerateKeyPair; the curve itself is already fixed by the
    /// ECCCurveName property set on the provider.
    /// </summary>
    private const uint X25519KeyBitLength = 255;

    [DllImport(BcryptDll, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint BCryptOpenAlgorithmProvider(
        out IntPtr algorithm,
        [MarshalAs(UnmanagedType.LPWStr)] string algId,
        [MarshalAs(UnmanagedType.LPWStr)] string? implementation,
        uint flags);

    [DllImport(BcryptDll, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint BCryptCloseAlgorithmProvider(IntPtr algorithm, uint flags);

    [DllImport(BcryptDll, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint BCryptSetProperty(
        IntPtr handle,
        [MarshalAs(UnmanagedType.LPWStr)] string property,
        [MarshalAs(UnmanagedType.LPWStr)] string input,
        uint inputSize,
        uint flags);

    [DllImport(BcryptDll, ExactSpelling = true)]
    private static extern uint BCryptGenerateKeyPair(IntPtr algorithm, out IntPtr key, uint keyLengthBits, uint flags);

    [DllImport(BcryptDll, ExactSpelling = true)]
    private static extern uint BCryptFinalizeKeyPair(IntPtr key, uint flags);

    [DllImport(BcryptDll, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint BCryptExportKey(
        IntPtr key,
        IntPtr exportKey,
        [MarshalAs(UnmanagedType.LPWStr)] string blobType,
        byte[]? output,
        uint outputSize,
        out uint result,
        uint flags);

    [DllImport(BcryptDll, ExactSpelling = true)]
    private static extern uint BCryptDestroyKey(IntPtr key);

    /// <summary>Generates a Curve25519 static keypair. Both outputs are exactly 32 bytes.</summary>
    internal static (byte[] PublicKey, byte[] PrivateKey) GenerateX25519Keypair()
    {
        IntPtr algorithm = IntPtr.Zero;
        IntPtr key = IntPtr.Zero;
        try
        {
            CheckStatus(BCryptOpenAlgorithmProvider(out algorithm, EcdhAlgorithm, null, 0), "BCryptOpenAlgorithmProvider");

            // (wcslen(L"Curve25519") + 1) * sizeof(WCHAR) including the terminating NUL
            uint curveInputSize = (uint)((Curve25519.Length + 1) * 2);
            // For Curve25519 that is (10 + 1) * 2 = 22 bytes, the UTF-16 string with its
            // terminator.
            CheckStatus(BCryptSetProperty(algorithm, EccCurveName, Curve25519, curveInputSize, 0), "BCryptSetProperty");

            CheckStatus(BCryptGenerateKeyPair(algorithm, out key, X25519KeyBitLength, 0), "BCryptGenerateKeyPair");
            // A CNG key has to be finalized before BCryptExportKey can export it.
            CheckStatus(BCryptFinalizeKeyPair(key, 0), "BCryptFinalizeKeyPair");

            byte[] publicKey = ExportPublicKeyX(key);
            byte[] privateKey = ExportPrivateKeyD(key);
            return (publicKey, privateKey);
        }
        finally
        {
            if (key != IntPtr.Zero)
            {
                BCryptDestroyKey(key);
            }
            if (algorithm != IntPtr.Zero)
            {
                BCryptCloseAlgorithmProvider(algorithm, 0);
            }
        }
    }

    /// <summary>
    /// The public blob is header, X, Y; X starts right after the 8-byte header and is the 32 bytes
    /// returned.
    /// </summary>
    private static byte[] ExportPublicKeyX(IntPtr key) =>
        ExportAndSlice(key, EccPublicBlob, sliceOffset: _ => EccKeyBlobHeaderSize);

    /// <summary>
    /// ECCPRIVATEBLOB: header followed by X, Y and D. D is the trailing 32 bytes.
    /// </summary>
    private static byte[] ExportPrivateKeyD(IntPtr key) =>
        ExportAndSlice(key, EccPrivateBlob, sliceOffset: blob => blob.Length - KeyLength);

    /// <summary>
    /// Two-pass BCryptExportKey (size query + fill), then slices [offset, offset+32].
    /// The exported blob is zeroed afterwards.
    /// </summary>
    private static byte[] ExportAndSlice(IntPtr key, string blobType, Func<byte[], int> sliceOffset)
    {
        // First pass: with a null output buffer BCryptExportKey only reports the blob size in
        // blobSize.
        CheckStatus(BCryptExportKey(key, IntPtr.Zero, blobType, null, 0, out uint blobSize, 0), "BCryptExportKey");

        byte[] blob = new byte[(int)blobSize];
        try
        {
            CheckStatus(BCryptExportKey(key, IntPtr.Zero, blobType, blob, blobSize, out uint _, 0), "BCryptExportKey");

            int offset = sliceOffset(blob);
            // Rejects offsets that would read past the blob. For the private key, a 104-byte blob
            // gives offset 72, while a blob shorter than 32 bytes gives a negative offset and
            // throws here.
            if (offset < 0 || offset + KeyLength > blob.Length)
            {
                throw new InvalidOperationException(
                    $"Blob of {blob.Length} bytes too small for {KeyLength}-byte key at offset {offset}");
            }

            byte[] result = new byte[KeyLength];
            Array.Copy(blob, offset, result, 0, KeyLength);
            return result;
        }
        finally
        {
            // Runs on success and on failure, so the private-key material in the full blob is
            // overwritten before the method returns or throws.
            CryptographicOperations.ZeroMemory(blob);
        }
    }

    private static void CheckStatus(uint status, string operation)
    {
        // Only zero (STATUS_SUCCESS) passes; any other status, including informational ones,
        // throws with the operation name and the hex code.
        if (status != StatusSuccess)
        {
            throw new CryptographicException($"{operation} failed with NTSTATUS 0x{status:X8}");
        }
    }
}
