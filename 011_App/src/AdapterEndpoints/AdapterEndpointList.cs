/*
 * Holds a network adapter together with its own copy of a list of address and byte-array pairs,
 * which callers read by index or count.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using DorlaTor.Core;

namespace AdapterEndpoints;

[DefaultMember("Item")]
internal class AdapterEndpointList
{
	private readonly List<Tuple<IPAddress, byte[]>> endpoints;

	private INetworkAdapter adapter;

	public INetworkAdapter GetAdapter()
	{
		return adapter;
	}

	public int GetCount()
	{
		return endpoints.Count;
	}

	public Tuple<IPAddress, byte[]> GetItem(int index)
	{
		return endpoints[index];
	}

	public AdapterEndpointList(INetworkAdapter adapter, List<Tuple<IPAddress, byte[]>> endpoints)
	{
		// The caller's list is copied, so later changes to it do not show here; a null list makes
		// AddRange throw.
		this.endpoints = new List<Tuple<IPAddress, byte[]>>();
		this.adapter = adapter;
		this.endpoints.Clear();
		this.endpoints.AddRange(endpoints);
	}
}
