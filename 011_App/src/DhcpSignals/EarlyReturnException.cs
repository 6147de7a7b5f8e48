/*
 * Exception with a fixed message saying a DHCP packet was processed and processing should return
 * early.
 */
using System;

namespace DhcpSignals;

public class EarlyReturnException : Exception
{
    public EarlyReturnException() : base("DHCP packet processed and should return early")
    {
    }
}
