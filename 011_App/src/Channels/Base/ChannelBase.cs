/*
 * Exception type that passes an optional message to ConnectionFailedException; ExtendedChannel
 * derives from it.
 */
#pragma warning disable MD002
namespace Channels.Base
{
    public class ChannelBase : ConnectionErrors.ConnectionFailedException
    {
        public ChannelBase(string message = null) : base(message)
        {
        }
    }
}
