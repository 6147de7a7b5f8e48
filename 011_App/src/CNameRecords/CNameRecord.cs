/*
 * Models a DNS CNAME record that points an owner name at a canonical name. The full constructor
 * rejects a null target. The parameterless constructor plus SetCanonicalName, which the message
 * parser uses, set it without checks.
 */
using System;
using DnsNames;
using DnsRecordModel;
using DnsRecordTypes;

namespace CNameRecords
{
	public sealed class CNameRecord : DnsResourceRecord
	{
		private DnsName canonicalName;

		public DnsName CanonicalName
		{
			get
			{
				return canonicalName;
			}
		}

		public void SetCanonicalName(DnsName value)
		{
			canonicalName = value;
		}

		public CNameRecord()
		{
			RecordType = RecordType.CNAME;
		}

		public CNameRecord(DnsName name, uint ttl, DnsName canonicalName)
		{
			if (canonicalName == null)
			{
				throw new ArgumentNullException("canonicalName");
			}
			OwnerName = name;
			TimeToLive = ttl;
			SetCanonicalName(canonicalName);
			RecordType = RecordType.CNAME;
		}
	}
}
