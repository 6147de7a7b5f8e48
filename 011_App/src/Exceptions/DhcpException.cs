/*
 * Exception for DHCP errors, constructible only inside this assembly.
 */
using System;

namespace Exceptions
{
    public class DhcpException : Exception
    {
        internal DhcpException(string message) : base(message)
        {
        }
    }
}
