/*
 * Exception carrying a fixed message that a DHCP packet was processed and processing should return
 * early.
 */
using Zenrora.WgHost;

namespace DhcpPacket
{
    public class DhcpEarlyReturnException : System.Exception
    {
        public DhcpEarlyReturnException() : base("DHCP packet processed and should return early")
        {
        }
    }
}
