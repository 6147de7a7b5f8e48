using DnsNames;
using DnsRecordTypes;

namespace PtrRecords;

/// <summary>PTR record (RFC 1035 §3.3.12); data is a domain name.</summary>
public sealed class PtrRecord : DnsRecordModel.DnsResourceRecord
{
    public DnsName Target { get; set; } = null!;

    public PtrRecord()
    {
        // Set in the constructor so every instance carries the PTR type without the caller setting
        // it.
        RecordType = RecordType.PTR;
    }
}
