using System;

namespace pCoA2iDvyWZxqSjfoiE
{
    /// <summary>
    /// An API error, tagged with the guid its thrower gives (null when none).
    /// </summary>
    public class ApiExceptionBase : Exception
    {
        public ApiExceptionBase(string guid)
        {
            Guid = guid;
        }

        public string Guid { get; }
    }
}
