/*
 * Forwards IP interface row reads and writes to NetworkApi.InterfaceCalls, returning each call's
 * uint status unchanged.
 */
namespace NetworkInterop
{
    public sealed class IpInterfaceAdapter : BaseLib.InterfaceAdapterBase
    {
        /// <summary>
        /// The row is passed by ref, so fields the callee fills in land in the caller's row.
        /// </summary>
        public uint GetInterfaceRow(ref NativeInterop.IpHelper.MIB_IPINTERFACE_ROW row)
        {
            return NetworkApi.InterfaceCalls.GetIpInterfaceEntry(ref row);
        }

        public uint SetInterfaceRow(ref NativeInterop.IpHelper.MIB_IPINTERFACE_ROW row)
        {
            return NetworkApi.InterfaceCalls.SetIpInterfaceEntry(ref row);
        }
    }
}
