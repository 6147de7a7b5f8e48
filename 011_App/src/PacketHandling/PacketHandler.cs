using System.Net;

namespace PacketHandling
{
    /// <summary>
    /// Injects a reply datagram for the connection <paramref name="id"/> as if it came from
    /// <paramref name="remote"/>; the DNS redirector and the DHCP filter get it from the network
    /// filter handler.
    /// </summary>
    public delegate InjectionResult PacketHandler(ulong id, IPEndPoint remote, byte[] payload, byte[] options);
}
