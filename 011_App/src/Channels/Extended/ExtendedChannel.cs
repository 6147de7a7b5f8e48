/*
 * Exception type derived from ChannelBase, so code that catches ChannelBase also catches it.
 */
#pragma warning disable MD002
namespace Channels.Extended
{
    public class ExtendedChannel : Channels.Base.ChannelBase
    {
        public ExtendedChannel(string message = null) : base(message)
        {
        }
    }
}
