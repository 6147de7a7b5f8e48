/*
 * Exception type that derives directly from ConnectionFailedException and forwards an optional
 * message.
 */
#pragma warning disable MD002
namespace Channels.Default
{
    public class DefaultChannel : ConnectionErrors.ConnectionFailedException
    {
        public DefaultChannel(string message = null) : base(message)
        {
        }
    }
}
