#nullable disable
using System;


namespace ParseFaults;

public class CodedException : Exception
{
	private readonly ErrorCode code;

    /// <summary>
    /// Returns the code set once at construction.
    /// </summary>
    public ErrorCode GetCode() { return code; }

    /// <summary>
    /// Omitting code yields ErrorCode.Unknown; message passes to Exception.
    /// </summary>
    public CodedException(
        string message, 
        ErrorCode code = ErrorCode.Unknown) 
		: base(message)
	{
		this.code = code;
	}
}
