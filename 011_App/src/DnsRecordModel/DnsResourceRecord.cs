using DnsNames;
using DnsRecordTypes;

namespace DnsRecordModel;

/// <summary>
/// Base for the record data types (RFC 1035 §3.2).
/// </summary>
public abstract class DnsResourceRecord
{
    /// <summary>
    /// Left null until assigned; the wire writer rejects a null owner name.
    /// </summary>
    public DnsName OwnerName { get; set; } = null!;
    public RecordType RecordType { get; set; }
    /// <summary>
    /// Class shares the RecordType enum and defaults to A, whose value is written as the class.
    /// </summary>
    public RecordType RecordClass { get; set; } = RecordType.A;
    public uint TimeToLive { get; set; }
}
