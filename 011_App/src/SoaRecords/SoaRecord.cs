using DnsNames;
using DnsRecordTypes;

namespace SoaRecords;

/// <summary>SOA record (RFC 1035 §3.3.13); seven fields.</summary>
public sealed class SoaRecord : DnsRecordModel.DnsResourceRecord
{
    public DnsName PrimaryNameServer { get; set; } = null!;
    public DnsName ResponsibleMailbox { get; set; } = null!;
    public uint Serial { get; set; }
    /// <summary>Refresh interval in seconds (RFC 1035 §3.3.13).</summary>
    public uint Refresh { get; set; }
    /// <summary>Retry interval in seconds (RFC 1035 §3.3.13).</summary>
    public uint Retry { get; set; }
    /// <summary>Expire limit in seconds (RFC 1035 §3.3.13).</summary>
    public uint Expire { get; set; }
    /// <summary>
    /// Seventh SOA field, in seconds like the other timers.
    /// </summary>
    public uint Minimum { get; set; }

    public SoaRecord()
    {
        // Set in the constructor so every instance carries the SOA type.
        RecordType = RecordType.SOA;
    }
}
