using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace tornevio.com;

/// <summary>
/// Wraps a 32-bit status: bit 31 is severity, bits 16 to 28 are facility, bits 0 to 15 are code.
/// For example 0x80070057 has severity 1, facility 7 and code 0x57.
/// </summary>
public readonly struct HRESULT(uint value) : IEquatable<HRESULT>, IComparable<HRESULT>
{
    /// <summary>
    /// Raw HRESULT value
    /// </summary>
    private readonly uint _value = value;

    /// <param name="value">Value represented as signed integer</param>
    public HRESULT(int value) : this((uint)value)
    {
    }

    /// <summary>
    /// Create HRESULT from the specified value.
    /// </summary>
    /// <param name="severity">Success (0) or failure (1)</param>
    /// <param name="facility">Subsystem code</param>
    /// <param name="code">Error code within the subsystem</param>
    public HRESULT(uint severity, uint facility, uint code) : this(makeHRESULT(severity, facility, code))
    {
    }

    /// <summary>
    /// Successful status (0)
    /// </summary>
    public const uint SEVERITY_SUCCESS = 0x0;

    /// <summary>
    /// Error status (1)
    /// </summary>
    public const uint SEVERITY_ERROR = 0x1;

    /// <summary>
    /// HRESULT raw value (as unsigned integer)
    /// </summary>
    public uint Value => _value;

    /// <summary>
    /// Whether the operation was successful — 0 means success, 1 means error
    /// </summary>
    public uint Severity => (_value >> 31) & 0x1;

    /// <summary>
    /// The subsystem that defines the error code (13 bits max)
    /// </summary>
    public uint Facility => (_value >> 16) & 0x1FFF;

    /// <summary>
    /// Which particular error occurred — within the <see cref="Facility"/>).
    /// </summary>
    public uint Code => _value & 0xFFFF;

    /// <summary>
    /// Whether COM operation represented by this HRESULT succeeded
    /// </summary>
    public bool Succeeded => Severity == SEVERITY_SUCCESS;

    /// <summary>
    /// Whether COM operation represented by this HRESULT failed
    /// </summary>
    public bool Failed => (int)_value < 0;

    /* Operators ---------------------------------------- */

    /* implicit conversion */
    public static implicit operator HRESULT(uint value)
    {
        // No bits are changed, so the value round-trips exactly through uint.
        return new HRESULT(value);
    }

    /// <summary>
    /// The int is reinterpreted bit for bit, so -2147024809 becomes 0x80070057.
    /// </summary>
    public static implicit operator HRESULT(int value)
    {
        return new HRESULT((uint)value);
    }

    /* Operators ---------------------------------------- */

    public static implicit operator uint(HRESULT hResult)
    {
        return hResult._value;
    }

    /// <summary>
    /// Errors come out negative here, because bit 31 becomes the sign bit.
    /// </summary>
    public static implicit operator int(HRESULT hResult)
    {
        return (int)hResult._value;
    }

    /* Equality ----------------------------------------- */

    public static bool operator ==(HRESULT left, HRESULT right)
    {
        return left._value == right._value;
    }

    public static bool operator !=(HRESULT left, HRESULT right)
    {
        return left._value != right._value;
    }

    /* Comparison --------------------------------------- */

    public static bool operator <(HRESULT left, HRESULT right)
    {
        // These compare unsigned values, so every error, with bit 31 set, sorts above every
        // success. This is the reverse of the signed view used by Failed.
        return left._value < right._value;
    }

    public static bool operator >(HRESULT left, HRESULT right)
    {
        return left._value > right._value;
    }

    public static bool operator <=(HRESULT left, HRESULT right)
    {
        return left._value <= right._value;
    }

    public static bool operator >=(HRESULT left, HRESULT right)
    {
        return left._value >= right._value;
    }
    /* Equality --------------------------------------- */

    public bool Equals(HRESULT other)
    {
        return _value == other._value;
    }

    public override bool Equals(object? obj)
    {
        return obj is HRESULT other && Equals(other);
    }

    /* IEquatable implementation --------------------- */

    public override int GetHashCode()
    {
        // Equal values give equal hashes, in line with Equals.
        return _value.GetHashCode();
    }

    /* IComparable implementation --------------------- */
    public int CompareTo(HRESULT other)
    {
        // Unsigned ordering, matching the comparison operators above.
        return _value.CompareTo(other._value);
    }

    /* Object override -------------------------------- */

    public override string ToString()
    {
        // Always eight uppercase hex digits, so zero prints as 0x00000000.
        return $"0x{_value:X8}";
    }

    /// <summary>
    /// Create a successful HRESULT
    /// </summary>
    /// <param name="facility">Subsystem code (0x1FFF max)</param>
    /// <param name="code">Error code within the subsystem (0xFFFF max).</param>
    /// <returns>Successful HRESULT — typically 0x0.</returns>
    public static HRESULT MakeSuccess(uint facility, uint code)
    {
        return new HRESULT(SEVERITY_SUCCESS, facility, code);
    }

    /// <summary>
    /// Create an error HRESULT.
    /// </summary>
    /// <param name="facility">Subsystem code (0x1FFF max)</param>
    /// <param name="code">Error code within the subsystem (0xFFFF max).</param>
    /// <returns>Error HRESULT — typically &lt; 0.</returns>
    public static HRESULT MakeError(uint facility, uint code)
    {
        return new HRESULT(SEVERITY_ERROR, facility, code);
    }

    /// <summary>
    /// Create an HRESULT from its component parts.
    /// </summary>
    /// <param name="severity">Success (0) or failure (1)</param>
    /// <param name="facility">Subsystem code (0x1FFF max)</param>
    /// <param name="code">Error code within the subsystem (0xFFFF max).</param>
    /// <returns>HRESULT composed from the specified parameters.</returns>
    public static HRESULT Make(uint severity, uint facility, uint code)
    {
        return new HRESULT(severity, facility, code);
    }

    /// <summary>
    ///   Decompose the HRESULT into its component parts
    /// </summary>
    /// <returns>A tuple containing the severity, facility, and code</returns>
    public (uint severity, uint facility, uint code) Parse()
    {
        return (Severity, Facility, Code);
    }

    /// <summary>
    /// Throw an exception if the operation represented by this HRESULT failed
    /// </summary>
    public void ThrowIfFailed()
    {
        // Tests the sign bit, the same bit that Severity reads, so this agrees with Succeeded.
        if (Failed)
            throw new COMException("HRESULT operation failed", (int)_value);
    }

    /* Helper methods ------------------------------------ */

    /// <summary>
    /// Utility method to construct HRESULT values from components.
    /// </summary>
    /// <param name="severity">0 for success, 1 for failure</param>
    /// <param name="facility">13-bit facility code</param>
    /// <param name="code">16-bit error code</param>
    /// <returns>Raw 32-bit value as <c>uint</c></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint makeHRESULT(uint severity, uint facility, uint code)
    {
        // Inputs that are too wide are masked rather than rejected. A facility of 0x2007 keeps
        // only 0x0007, and a severity of 2 becomes 0.
        return ((severity & 0x1) << 31) |
               ((facility & 0x1FFF) << 16) |
               (code & 0xFFFF);
    }
}
