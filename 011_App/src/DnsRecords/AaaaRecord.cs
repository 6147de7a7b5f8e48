/*
 * Models a DNS AAAA resource record that holds one IP address. The parameterless constructor sets
 * only the record type and leaves the address null until SetAddress is called. The full
 * constructor checks the address before it stores the owner name, TTL and address.
 */
using System;
using System.Net;
using System.Net.Sockets;
using DnsNames;
using DnsRecordModel;

namespace DnsRecords;

public sealed class AaaaRecord : DnsResourceRecord
{
    private IPAddress _address;

    public IPAddress GetAddress()
    {
        return _address;
    }

    /// <summary>
    /// Stores the value as given, with no null or address-family check.
    /// </summary>
    public void SetAddress(IPAddress address)
    {
        _address = address;
    }

    public AaaaRecord()
    {
        RecordType = RecordType.AAAA;
    }

    public AaaaRecord(DnsName ownerName, uint timeToLive, IPAddress address)
    {
        if (address == null)
        {
            throw new ArgumentNullException(nameof(address));
        }

        // Accepts only IPv6, so an IPv4 address throws here.
        if (address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            throw new ArgumentException(
                $"AaaaRecord requires an IPv6 address; got {address.AddressFamily} ({address}).",
                nameof(address));
        }
        
        OwnerName = ownerName;
        TimeToLive = timeToLive;
        SetAddress(address);
        RecordType = RecordType.AAAA;
    }
}
