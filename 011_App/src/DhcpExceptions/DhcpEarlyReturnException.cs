/*
 * An exception with a fixed message, signalling that DHCP packet processing should return early.
 */
using System;

namespace DhcpExceptions
{
    public class DhcpEarlyReturnException : Exception
    {
        public DhcpEarlyReturnException() : base("DHCP packet processed and should return early")
        {
        }
    }
}
