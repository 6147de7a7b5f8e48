/*
 * Exception derived from ConnectionFailedException whose only behavior is passing an optional
 * message to its base.
 */
#pragma warning disable MD002
namespace Channels.Pending
{
    public class PendingChannel : ConnectionErrors.ConnectionFailedException
    {
        public PendingChannel(string message = null) : base(message)
        {
        }
    }
}
