namespace DnsRecordTypes;

/// <summary>
/// DNS record types, by their wire values. A's value (1) also serves as the class (IN).
/// </summary>
public enum RecordType : ushort
{
    A = 1,
    CNAME = 5,
    SOA = 6,
    PTR = 12,
    AAAA = 28,
}
