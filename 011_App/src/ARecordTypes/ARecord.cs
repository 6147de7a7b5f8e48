/*
 * Models a DNS A record that adds an IPv4 address to DnsResourceRecord's owner name, TTL and type.
 * The validating constructor refuses a null or non-IPv4 address. The parameterless constructor and
 * SetAddress, which the message parser uses, do no checks.
 */
using System;
using System.Net;
using DnsNames;
using DnsRecordModel;
using DnsRecordTypes;

namespace ARecordTypes
{
	public sealed class ARecord : DnsResourceRecord
	{
		private IPAddress address;

		public IPAddress Address
		{
			get
			{
				return address;
			}
		}

		public void SetAddress(IPAddress value)
		{
			address = value;
		}

		public ARecord()
		{
			RecordType = RecordType.A;
		}

		public ARecord(DnsName name, uint ttl, IPAddress address)
		{
			if (address == null)
			{
				throw new ArgumentNullException("address");
			}
			if (address.AddressFamily != global::System.Net.Sockets.AddressFamily.InterNetwork)
			{
				throw new ArgumentException($"ARecord requires an IPv4 address; got {address.AddressFamily} ({address}).", "address");
			}
			OwnerName = name;
			TimeToLive = ttl;
			SetAddress(address);
			RecordType = RecordType.A;
		}
	}
}
