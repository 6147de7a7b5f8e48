/*
 * Exposes wireguard.dll, loaded from the application base directory, to managed code. Each export
 * is looked up by name on its first call through the shared loader and cached in a static delegate
 * field, so later calls skip the lookup. Adapter opens a native handle by name when it is
 * constructed and closes it in its finalizer. Key enforces 32-byte keys, while Configuration, Peer
 * and AllowedIp are plain get/set holders. The Native structs and SocketAddressInet fix byte
 * layouts with explicit sizes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ComponentModel;

using System.IO;

using Convert = System.Convert;
using Exception = System.Exception;
using NLog;
using tornevio.library_loader;

namespace WireGuardInterop
{
    public partial class WireGuardLibrary
    {
        static readonly NLog.Logger Logger;
        static readonly LibraryLoader Loader;

        public partial class Adapter
        {
            public class Key
            {
                byte[] bytes;

                /// <summary>
                /// Returns the stored array itself, so any change the caller makes also alters this
                /// key.
                /// </summary>
                public byte[] GetBytes()
                {
                    return bytes;
                }

                public void SetBytes(byte[] n)
                {
                    // Rejects null and any length other than 32, such as a 16-byte array, before
                    // storing it; the array is kept by reference, not copied.
                    if (n == null || n.Length != 32)
                        throw new ArgumentException("Keys must be 32 bytes");
                    bytes = n;
                }

                public Key(byte[] n)
                {
                    SetBytes(n);
                }

                /// <summary>
                /// Copies 32 bytes starting at n into a new array, so n must point to at least 32
                /// readable bytes but need not stay valid after the call.
                /// </summary>
                public unsafe Key(byte* n)
                {
                    bytes = new byte[32];
                    Marshal.Copy((IntPtr)n, bytes, 0, 32);
                }

                public override string ToString()
                {
                    return Convert.ToBase64String(bytes);
                }
            }

            IntPtr handle;
            uint configurationBufferSize;

            public Adapter(string n)
            {
                // Set to 1024 on every construction, before the native open call.
                configurationBufferSize = 1024;
                handle = WireGuardOpenAdapter(n);
                // A zero handle means the open failed; the parameterless Win32Exception reads the
                // last Win32 error, which is kept because the delegate is declared with
                // SetLastError.
                if (handle == IntPtr.Zero)
                    throw new Win32Exception();
            }

            ~Adapter()
            {
                // Runs on the finalizer thread when the Adapter is collected, and releases the
                // native handle.
                WireGuardCloseAdapter(handle);
            }
            
            /// <summary>
            /// Setters store references without copying or checks, so a null key or peers array
            /// passes through unchanged.
            /// </summary>
            public class Configuration
            {
                ushort listenPort;
                Key privateKey;
                Key publicKey;
                Peer[] peers;

                public ushort GetListenPort()
                {
                    return listenPort;
                }

                public void SetListenPort(ushort n)
                {
                    listenPort = n;
                }

                public Key GetPrivateKey()
                {
                    return privateKey;
                }

                public void SetPrivateKey(Key n)
                {
                    privateKey = n;
                }

                public Key GetPublicKey()
                {
                    return publicKey;
                }

                public void SetPublicKey(Key n)
                {
                    publicKey = n;
                }

                public Peer[] GetPeers()
                {
                    return peers;
                }

                public void SetPeers(Peer[] n)
                {
                    peers = n;
                }

                public Configuration()
                {
                }
            }

            /// <summary>
            /// Holds one peer's settings and counters; each getter and setter only reads or writes
            /// its field.
            /// </summary>
            public class Peer
            {
                Key publicKey;
                Key presharedKey;
                ushort persistentKeepalive;
                System.Net.IPEndPoint endpoint;
                ulong rxBytes;
                ulong txBytes;
                DateTime lastHandshake;
                AllowedIp[] allowedIps;
                public Key GetPublicKey()
                {
                    return publicKey;
                }
                public void SetPublicKey(Key n)
                {
                    publicKey = n;
                }

                public Key GetPresharedKey()
                {
                    return presharedKey;
                }
                public void SetPresharedKey(Key n)
                {
                    presharedKey = n;
                }

                public ushort GetPersistentKeepalive()
                {
                    return persistentKeepalive;
                }
                public void SetPersistentKeepalive(ushort n)
                {
                    persistentKeepalive = n;
                }

                public System.Net.IPEndPoint GetEndpoint()
                {
                    return endpoint;
                }
                public void SetEndpoint(System.Net.IPEndPoint n)
                {
                    endpoint = n;
                }

                public ulong GetRxBytes()
                {
                    return rxBytes;
                }
                public void SetRxBytes(ulong n)
                {
                    rxBytes = n;
                }

                public ulong GetTxBytes()
                {
                    return txBytes;
                }
                public void SetTxBytes(ulong n)
                {
                    txBytes = n;
                }

                public DateTime GetLastHandshake()
                {
                    return lastHandshake;
                }
                public void SetLastHandshake(DateTime n)
                {
                    lastHandshake = n;
                }

                public AllowedIp[] GetAllowedIps()
                {
                    return allowedIps;
                }
                public void SetAllowedIps(AllowedIp[] n)
                {
                    allowedIps = n;
                }

                public Peer()
                {
                }
            }

            public class AllowedIp
            {
                System.Net.IPAddress address;
                byte cidr;

                public System.Net.IPAddress GetAddress()
                {
                    return address;
                }
                public void SetAddress(System.Net.IPAddress n)
                {
                    address = n;
                }

                public byte GetCidr()
                {
                    return cidr;
                }
                public void SetCidr(byte n)
                {
                    cidr = n;
                }

                public AllowedIp()
                {
                }
            }
            /// <summary>
            /// Size forces the marshalled struct to 80 bytes, whatever its fields add up to, with
            /// 8-byte packing; the fixed buffers hold raw 32-byte keys in the form the Key pointer
            /// constructor copies.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Size = 80, Pack = 8)]
            struct NativeInterface
            {
                public InterfaceFlags Flags;
                public ushort ListenPort;
                public unsafe fixed byte PrivateKey[32];
                public unsafe fixed byte PublicKey[32];
                public uint PeersCount;
            }

            /// <summary>
            /// Fixed at 136 bytes with 8-byte packing, whatever its fields sum to; both keys are
            /// inline 32-byte buffers.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Size = 136, Pack = 8)]
            struct NativePeer
            {
                public PeerFlags Flags;
                public uint Reserved;
                public unsafe fixed byte PublicKey[32];
                public unsafe fixed byte PresharedKey[32];
                public ushort PersistentKeepalive;
                public PeerEndpoint Endpoint;
                public ulong TxBytes;
                public ulong RxBytes;
                public ulong LastHandshake;
                public uint AllowedIpsCount;
            }
            /// <summary>
            /// IPv4 and IPv6 both start at offset 0 and share the same bytes, so writing one
            /// overwrites the other; ScopeId sits at byte 16 and Family at byte 20 of the 24-byte
            /// struct.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 24, Pack = 8)]
            struct SocketAddressInet
            {
                [FieldOffset(0)]
                [MarshalAs(UnmanagedType.Struct)]
                public SockAddrIn IPv4;

                [FieldOffset(0)]
                [MarshalAs(UnmanagedType.Struct)]
                public SockAddrIn6 IPv6;

                [FieldOffset(16)]
                public SockAddrInetScopeId ScopeId;

                [FieldOffset(20)]
                public byte Family;
            }
        }

        /// <summary>
        /// Uses StdCall here, unlike the Cdecl key-generation export.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void CloseAdapterDelegate(IntPtr adapter);

        static void WireGuardCloseAdapter(IntPtr adapter)
        {
            // Looked up by name on first use and cached in closeAdapter for later calls.
            if(closeAdapter == null) {
                closeAdapter = Loader.LoadFunction<CloseAdapterDelegate>("WireGuardCloseAdapter");
            }
            closeAdapter(adapter);
        }

        static CloseAdapterDelegate closeAdapter;

        /// <summary>
        /// The name is marshalled as a UTF-16 string, and SetLastError keeps the native error code
        /// for Marshal.GetLastWin32Error.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        delegate IntPtr OpenAdapterDelegate([MarshalAs(UnmanagedType.LPWStr)] string name);

        static IntPtr WireGuardOpenAdapter(string name)
        {
            if (openAdapter == null) {
                openAdapter = Loader.LoadFunction<OpenAdapterDelegate>("WireGuardOpenAdapter");
            }
            return openAdapter(name);
        }

        static OpenAdapterDelegate openAdapter;

        /// <summary>
        /// bytes is passed by reference, so the native side can both read and overwrite the count;
        /// iface is a managed byte array handed straight to the export.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        delegate bool GetConfigurationDelegate(IntPtr adapter, byte[] iface, ref uint bytes);

        static bool WireGuardGetConfiguration(IntPtr adapter, byte[] iface, ref uint bytes)
        {
            if (getConfiguration == null) {
                getConfiguration = Loader.LoadFunction<GetConfigurationDelegate>("WireGuardGetConfiguration");
            }
            return getConfiguration(adapter, iface, ref bytes);
        }

        static GetConfigurationDelegate getConfiguration;

        static WireGuardLibrary()
        {
            Logger = LogManager.GetCurrentClassLogger();
            // Logger is assigned first because the loader constructor takes it; this runs before
            // any static member is used, so every lazy lookup finds Loader ready.
            Loader = new LibraryLoader(Path.Combine(AppContext.BaseDirectory, "wireguard.dll"), Logger);
        }
    }
}
