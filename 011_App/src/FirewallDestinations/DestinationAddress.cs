/*
 * Holds one rule destination; a null Cidr matches any address.
 */
namespace FirewallDestinations;

public class DestinationAddress
{
	public Networking.IpSubnet Cidr { get; set; }

	public bool IsAny => Cidr == null;
}
