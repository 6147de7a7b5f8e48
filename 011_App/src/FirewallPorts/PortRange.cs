/*
 * Inclusive port range; a single port has equal Start and End.
 */
namespace FirewallPorts;

public struct PortRange
{
	public ushort Start;

	public ushort End;

	public static PortRange Create(ushort start, ushort end)
	{
		return new PortRange
		{
			Start = start,
			End = end
		};
	}
}
