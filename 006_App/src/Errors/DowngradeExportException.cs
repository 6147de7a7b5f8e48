using System;

#nullable disable
namespace Errors;

/// <summary>
/// Carries only a message; no inner exception is kept.
/// </summary>
public class DowngradeExportException(string message) : Exception(message)
{
}
