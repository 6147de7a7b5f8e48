using System;

namespace Errors
{
    /// <summary>
    /// A failed check of the agent's own files; a sign-in that fails with it reports the
    /// integrity-check error.
    /// </summary>
    public class IntegrityCheckException : Exception
    {
    }
}
