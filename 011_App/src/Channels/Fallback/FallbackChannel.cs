/*
 * Exception type that only forwards its optional message to ConnectionFailedException.
 */
#pragma warning disable MD002
namespace Channels.Fallback
{
    public class FallbackChannel : ConnectionErrors.ConnectionFailedException
    {
        public FallbackChannel(string message = null) : base(message)
        {
        }
    }
}
