/*
 * Lists the tunnel protocol choices, fixed at values 0 through 2.
 */
namespace DorlaTor
{
    public enum ProtocolType
    {
        IKEv2 = 0,

        OPENVPN = 1,

        BEST_AVAILABLE = 2,
    }
}
