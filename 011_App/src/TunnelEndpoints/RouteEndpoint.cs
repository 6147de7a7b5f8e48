/*
 * Immutable, serializable route record: a port, source and destination IP addresses, and two
 * ToggleState objects, all fixed by the internal constructor and exposed only through getters.
 */
using System;
using System.Net;

namespace TunnelEndpoints;

[Serializable]
public sealed class RouteEndpoint
{
	private readonly int port;

	private readonly IPAddress sourceAddress;

	private readonly IPAddress destinationAddress;

	/// <summary>
	/// The toggles are stored by reference, not cloned, so the endpoint shares them with whoever
	/// built it.
	/// </summary>
	private readonly ToggleModels.ToggleState primaryToggle;

	private readonly ToggleModels.ToggleState secondaryToggle;

	/// <summary>
	/// No argument is validated, so null addresses or toggles and any port value are stored as
	/// given.
	/// </summary>
	internal RouteEndpoint(int port, IPAddress sourceAddress, IPAddress destinationAddress, ToggleModels.ToggleState primaryToggle, ToggleModels.ToggleState secondaryToggle)
	{
		this.sourceAddress = sourceAddress;
		this.primaryToggle = primaryToggle;
		this.destinationAddress = destinationAddress;
		this.secondaryToggle = secondaryToggle;
		this.port = port;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public int GetPort()
	{
		return port;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public IPAddress GetSourceAddress()
	{
		return sourceAddress;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public IPAddress GetDestinationAddress()
	{
		return destinationAddress;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public ToggleModels.ToggleState GetPrimaryToggle()
	{
		return primaryToggle;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public ToggleModels.ToggleState GetSecondaryToggle()
	{
		return secondaryToggle;
	}
}
