/*
 * Implements IInterfaceRows by passing each IP interface row read and write straight to
 * RouteManager, returning its status code unchanged.
 */
using Networking.InterfaceMetrics;
using NativeRouting;
using IpRouting;

namespace NetworkInterfaces
{
    public sealed class IpInterfaceTable : IInterfaceRows
    {
        /// <summary>
        /// The row is passed by reference, so any fields RouteManager fills in reach the caller.
        /// </summary>
        public uint GetInterfaceRow(ref IpHelperNative.MIB_IPINTERFACE_ROW row)
        {
            return RouteManager.GetIpInterfaceEntry(ref row);
        }

        public uint SetInterfaceRow(ref IpHelperNative.MIB_IPINTERFACE_ROW row)
        {
            return RouteManager.SetIpInterfaceEntry(ref row);
        }
    }
}
