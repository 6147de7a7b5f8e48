/*
 * Makes a new key pair by calling the WireGuardGenerateKeypair export of tunnel.dll in the
 * application base directory, and returns both 32-byte keys as Base64 strings. The export is
 * looked up on the first call and then kept in a static delegate. The lookup uses the loader that
 * the static constructor builds.
 */
using System;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

using Convert = System.Convert;
using Exception = System.Exception;
using NLog;
using tornevio.library_loader;

namespace TunnelKeys
{
    public class KeyPair
    {
        static readonly NLog.Logger Logger;
        static readonly LibraryLoader Loader;

        public readonly string PublicKey;
        public readonly string PrivateKey;
        public KeyPair(string publicKey, string privateKey)
        {
            PublicKey = publicKey;
            PrivateKey = privateKey;
        }

        public static KeyPair GenerateKeyPair()
        {
        	// The native call fills both buffers in place; 32 bytes encode to 44 Base64
        	// characters, ending in one '=' pad.
        	byte[] publicKey = new byte[32];
        	byte[] privateKey = new byte[32];
            if (generateKeyPair == null) {
                generateKeyPair = Loader.LoadFunction<GenerateKeyPairDelegate>("WireGuardGenerateKeypair");
            }
            generateKeyPair(publicKey, privateKey);
            return new KeyPair(Convert.ToBase64String(publicKey), Convert.ToBase64String(privateKey));
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate bool GenerateKeyPairDelegate(byte[] publicKey, byte[] privateKey);

        static GenerateKeyPairDelegate generateKeyPair;

        static KeyPair()
        {
            // Logger is assigned first because the loader constructor receives it.
            Logger = LogManager.GetCurrentClassLogger();
            Loader = new LibraryLoader(Path.Combine(AppContext.BaseDirectory, "tunnel.dll"), Logger);
        }
    }
}
