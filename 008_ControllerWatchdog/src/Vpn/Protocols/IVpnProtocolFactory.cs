/*
 * Declares a factory contract that returns an IVpnProtocol for a given ProtocolType.
 */
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Vpn;

namespace Vpn.Protocols
{
    internal interface IVpnProtocolFactory
    {
        IVpnProtocol CreateProtocol(ProtocolType protocolType);
    }
}
