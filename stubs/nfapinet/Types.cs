// Stand-in for the NetFilter SDK's nfapinet binding (see nfapinet.csproj): its status codes, rule and
// connection structures, with the fields the agent sets or reads.
namespace nfapinet
{
    public enum NF_STATUS
    {
        NF_STATUS_SUCCESS = 0,
        NF_STATUS_FAIL = -1,
        NF_STATUS_INVALID_ENDPOINT_ID = -2,
        NF_STATUS_NOT_INITIALIZED = -3,
        NF_STATUS_IO_ERROR = -4,
        NF_STATUS_REBOOT_REQUIRED = -5
    }

    public enum NF_DIRECTION
    {
        NF_D_IN = 1,
        NF_D_OUT = 2,
        NF_D_BOTH = 3
    }

    public enum NF_FILTERING_FLAG
    {
        NF_ALLOW = 0,
        NF_BLOCK = 1,
        NF_FILTER = 2,
        NF_SUSPENDED = 4,
        NF_OFFLINE = 8,
        NF_INDICATE_CONNECT_REQUESTS = 16
    }

    public struct NF_PORT_RANGE
    {
        public ushort valueLow;
        public ushort valueHigh;
    }

    /// <summary>A filtering rule; ports and addresses in network byte order.</summary>
    public struct NF_RULE_EX
    {
        public int protocol;
        public uint processId;
        public int direction;
        public ushort localPort;
        public ushort remotePort;
        public ushort ip_family;
        public byte[] localIpAddress;
        public byte[] remoteIpAddress;
        public byte[] remoteIpAddressMask;
        public uint filteringFlag;
        public string processName;
        public NF_PORT_RANGE remotePortRange;
    }

    /// <summary>A TCP connection; the addresses are sockaddr buffers.</summary>
    public struct NF_TCP_CONN_INFO
    {
        public uint filteringFlag;
        public uint processId;
        public byte direction;
        public ushort ip_family;
        public byte[] localAddress;
        public byte[] remoteAddress;
    }

    /// <summary>A UDP socket; the address is a sockaddr buffer.</summary>
    public struct NF_UDP_CONN_INFO
    {
        public uint processId;
        public ushort ip_family;
        public byte[] localAddress;
    }

    /// <summary>The options that come with a UDP datagram (flags; the option bytes follow it).</summary>
    public struct NF_UDP_OPTIONS
    {
        public uint flags;
        public int optionsLength;
    }

    public struct NF_UDP_CONN_REQUEST
    {
        public uint filteringFlag;
        public uint processId;
        public ushort ip_family;
        public byte[] localAddress;
        public byte[] remoteAddress;
    }
}
