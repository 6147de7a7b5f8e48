/*
 * Exception type that forwards an optional message; the BI event parser throws it when a message
 * is bad.
 */
#pragma warning disable MD002
namespace Errors
{
    public class SdpException : ConnectionErrors.ConnectionFailedException
    {
        public SdpException(string message = null) : base(message)
        {
        }
    }
}
