using System;
using DnsInterop;

namespace DnsNames;

/// <summary>
/// RFC 1035 §3.1 domain name (labels with <c>.</c> separators). Stored
/// fully qualified with a trailing dot.
/// </summary>
public sealed class DnsName : IEquatable<DnsName>
{
    private readonly string value;

    /// <summary>
    /// Callers must pass text already ending in a dot; Parse and FromText guarantee that.
    /// </summary>
    private DnsName(string fqdn) => value = fqdn;

    /// <summary>Build a domain name from text. Empty / "." yields root ("."); otherwise a trailing dot is appended if missing.</summary>
    public static DnsName Parse(string name)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));
        // All trailing dots are removed first, so "a.." and "a" both become "a.".
        var trimmed = name.TrimEnd('.');
        return new DnsName(trimmed.Length == 0 ? "." : trimmed + ".");
    }

    internal static DnsName FromText(string label)
    {
        // Unlike Parse, only one missing dot is added here, and extra trailing dots are kept as
        // given.
        if (string.IsNullOrEmpty(label)) return new DnsName(".");
        return label.EndsWith('.') ? new DnsName(label) : new DnsName(label + ".");
    }

    public bool Equals(DnsName? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // Equality is decided by the native comparison, while hashing below ignores case
        // ordinally; the two must agree for dictionary use.
        return NativeDnsMethods.DnsNameCompare(value, other.value);
    }
    public override bool Equals(object? obj) => Equals(obj as DnsName);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(value);
    public override string ToString() => value;
}
