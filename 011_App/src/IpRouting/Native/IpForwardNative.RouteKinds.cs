namespace IpRouting.Native
{
    public static partial class IpForwardNative
    {
        /// <summary>
        /// The native NL_ROUTE_PROTOCOL of a forward row (a 32-bit enum); no value is named
        /// because the code only carries it.
        /// </summary>
        internal enum NL_ROUTE_PROTOCOL
        {
        }

        /// <summary>
        /// The native NL_ROUTE_ORIGIN of a forward row (a 32-bit enum), carried only.
        /// </summary>
        internal enum NL_ROUTE_ORIGIN
        {
        }
    }
}
