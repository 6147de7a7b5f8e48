/*
 * Log severities as a 32-bit flags enum, where Trace is zero.
 */
using System;

namespace ConfigManagerApi.Internal.Constants
{
    [FlagsAttribute]
    public enum DebugLogSeverity : uint
    {
        Trace = 0,
        Info = 1,
        Warning = 2,
        Error = 4
    }
}
