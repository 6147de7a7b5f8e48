namespace NativeRouting
{
    public static partial class IpHelperNative
    {
        /// <summary>
        /// The native NL_ROUTE_PROTOCOL of a forward row (a 32-bit enum), carried only.
        /// </summary>
        internal enum NlRouteProtocol
        {
        }

        /// <summary>
        /// The native NL_ROUTE_ORIGIN of a forward row (a 32-bit enum), carried only.
        /// </summary>
        internal enum NlRouteOrigin
        {
        }
    }
}
