namespace PortRanges;

using System;

/// <summary>
/// Inclusive range of ports; 0-0 means any port. The default constructor therefore creates a
/// wildcard range.
/// </summary>
public class PortRange {
    public PortRange() {
    }

    /// <summary>
    /// Create a new PortRange object representing a inclusive range of ports from FIRST to LAST.
    /// Both FIRST and LAST are valid port values.
    /// </summary>
    /// <param name="first">First port in the range</param>
    /// <param name="last">Last port in the range</param>
    public PortRange(ushort first, ushort last) {
        First = first;
        Last = last;
    }

    /// <summary>
    /// First is not checked against Last; if First exceeds Last, Contains matches no port.
    /// </summary>
    private ushort First { get; set; } = 0;
    private ushort Last { get; set; } = 0;

    public ushort GetMin() {
        return First;
    }

    public void SetMin(ushort value) {
        First = value;
    }

    public ushort GetMax() {
        return Last;
    }

    public void SetMax(ushort value) {
        Last = value;
    }

    /// <summary>
    /// Treat as a single port instead of a range.
    /// </summary>
    public ushort ToSinglePort() {
        if (First != Last) {
            // Thrown for any real range, for example 80-81; 0-0 returns 0.
            throw new IndexOutOfRangeException("Cannot convert port range to a single port");
        }

        return First;
    }

    public void SetSinglePort(ushort value) {
        First = value;
        Last = value;
    }

    /// <summary>
    /// Determine if this is a 'wildcard' port range.
    /// (0-0)
    /// </summary>
    public bool IsAny() {
        // A range such as 0-10 is not a wildcard and matches only ports 0 through 10.
        return First == 0 && Last == 0;
    }

    public bool Contains(ushort port) {
        return port >= First && port <= Last;
    }

    public void CopyFrom(PortRange value) {
        First = value.First;
        Last = value.Last;
    }

    public override bool Equals(object obj) {
        if (obj == null) return false;
        if (ReferenceEquals(this, obj)) return true;
        return obj.GetType() == GetType() && PortsEqual((PortRange)obj);
    }

    public override int GetHashCode() {
        // Example: 80-443 gives 80*23+443 = 2283.
        return First.GetHashCode() * 23 + Last.GetHashCode();
    }

    public override string ToString() {
        return IsAny() ? "Any" : First != Last ? $"[{First}-{Last}]" : $"{First}";
    }

    protected bool PortsEqual(PortRange other) {
        return First == other.First && Last == other.Last;
    }
}
