namespace DnsStatusCodes;

/// <summary>
/// The response code (RCODE) in the low four bits of a DNS header's flags.
/// </summary>
public enum DnsExtractStatus : byte
{
    NoError = 0,
    NameError = 3,
}
