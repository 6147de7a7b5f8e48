/*
 * An exception with a fixed message saying a DHCP packet was processed and should return early.
 */
using System;

namespace DhcpExceptions
{
    public class DhcpPacketHandledException : Exception
    {
        public DhcpPacketHandledException() : base("DHCP packet processed and should return early")
        {
        }
    }
}
