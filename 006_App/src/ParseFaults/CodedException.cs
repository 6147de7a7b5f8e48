#nullable disable
using System;


namespace ParseFaults;

/// <summary>
/// Exception that carries a failure category alongside its message, so callers can branch on the
/// cause.
/// </summary>
public class CodedException : Exception
{
	private readonly TxHlsYP7sQhDlZrjS9T.ErrorCode code;

    public TxHlsYP7sQhDlZrjS9T.ErrorCode GetCode() { return code; }

    /// <summary>
    /// Omitting the code records the failure as Unknown.
    /// </summary>
    public CodedException(
        string message, 
        TxHlsYP7sQhDlZrjS9T.ErrorCode code = TxHlsYP7sQhDlZrjS9T.ErrorCode.Unknown) 
		: base(message)
	{
		this.code = code;
	}
}
